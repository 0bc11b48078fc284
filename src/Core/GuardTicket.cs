/*
 * Gets the start ticket that the client receives and builds a signed launch token. LoginServer
 * opens a TCP connection, sends one ASCII request line and turns the single reply line into a
 * GuardTicketResult, under a 10-second limit linked to the caller's token. Website does an HTTP
 * GET and returns the trimmed body or null. Both transports report network failures through their
 * return value and an optional log callback instead of throwing. LaunchToken stands on its own: it
 * joins a seconds value with its HMAC-SHA256.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SydeRel.Core {
  public enum GuardTransport { None, Website, LoginServer }

  public sealed class GuardTicketResult {
    public Boolean Ok { get; set; }
    /// <summary>0 = Ticket erhalten, sonst der Code des Dienstes; -1 = keine Verbindung, Zeitlimit oder unlesbare Antwort.</summary>
    public Int32 Result { get; set; }
    public Int32 TtlSeconds { get; set; }
    public String Ticket { get; set; }
    public String Error { get; set; }
    /// <summary>Wert fuer VELTEDOR_GUARD_TICKET: das Ticket, sonst leer.</summary>
    public String EnvValue { get { return Ok ? Ticket : ""; } }
  }

  /// <summary>Holt das Guard-Ticket, das der Client beim Start mitbekommt.</summary>
  public static class GuardTicket {
    public const String EnvName = "VELTEDOR_GUARD_TICKET";
    /// <summary>
    /// Taken from the assembly version of the running launcher.
    /// </summary>
    public static String LauncherVersion { get { return Patcher.CurrentVersion.ToString(); } }
    public static String Variant { get { return Brand.ProductName; } }

    /// <summary>
    /// Eine ASCII-Zeile je Richtung: "GUARD &lt;version&gt; &lt;variante&gt;" hin, "0 &lt;ttl&gt; &lt;ticket&gt;"
    /// oder "&lt;result&gt; &lt;grund&gt;" zurueck.
    /// </summary>
    public static class LoginServer {
      private const Int32 TimeoutSeconds = 10;

      public static async Task<GuardTicketResult> FetchAsync(String host, Int32 port, String launcherVersion,
          CancellationToken ct, Action<String> log) {
        // A no-op logger lets every later log call skip a null check.
        log = log ?? (_ => { });
        GuardTicketResult r;
        // The linked source is cancelled either by the caller's token or by CancelAfter below;
        // both paths close the socket through the registration.
        using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        using (var tcp = new TcpClient()) {
          cts.CancelAfter(TimeSpan.FromSeconds(TimeoutSeconds));
          // Closing the socket ends a pending connect or read.
          using (cts.Token.Register(() => tcp.Close())) {
            try {
              await tcp.ConnectAsync(host, port).ConfigureAwait(false);
              var s = tcp.GetStream();
              var req = Encoding.ASCII.GetBytes("GUARD " + launcherVersion + " " + Variant + "\n");
              await s.WriteAsync(req, 0, req.Length, cts.Token).ConfigureAwait(false);
              // Only the first line is read; ReadLineAsync takes no token and returns null if the
              // server closes without sending a line, which Parse reports as no answer.
              r = Parse(await new StreamReader(s, Encoding.ASCII).ReadLineAsync().ConfigureAwait(false));
            } catch (Exception e) {
              // The caller's token is checked first because the linked source is cancelled in that
              // case too; the result is -1 with "abgebrochen", the time limit, or the exception's
              // base message.
              r = Fail(ct.IsCancellationRequested ? "abgebrochen"
                : cts.IsCancellationRequested ? "Zeitlimit " + TimeoutSeconds + " s" : e.GetBaseException().Message);
            }
          }
        }
        log(r.Ok ? "Guard-Ticket vom Logindienst " + host + ":" + port + " erhalten (ttl " + r.TtlSeconds + " s)"
                 : "Guard-Ticket vom Logindienst " + host + ":" + port + " fehlgeschlagen: result=" + r.Result + " " + r.Error);
        return r;
      }

      private static GuardTicketResult Parse(String line) {
        if (line == null) return Fail("keine Antwort");
        // The reply is split into a code and the rest; for example, "0 300 abc" gives code 0 and
        // rest "300 abc", while "7 reason" gives code 7 and rest "reason".
        var p = line.Trim().Split(new[] { ' ' }, 2);
        String rest = p.Length > 1 ? p[1].Trim() : "";
        if (!Int32.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var res))
          return Fail("unlesbare Antwort: " + line);
        // A nonzero code from the service is passed through as Result, with the rest of the line
        // as Error and Ok false.
        if (res != 0) return new GuardTicketResult { Result = res, Error = rest };
        var q = rest.Split(new[] { ' ' }, 2);
        // A success needs a TTL and a ticket; for example, "0 300" has no ticket and "0 x abc" has
        // no numeric TTL, so both count as unreadable.
        if (q.Length < 2 || !Int32.TryParse(q[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var ttl))
          return Fail("unlesbare Antwort: " + line);
        return new GuardTicketResult { Ok = true, TtlSeconds = ttl, Ticket = q[1].Trim() };
      }

      /// <summary>
      /// Used for every local failure, so Result -1 never collides with a code sent by the service.
      /// </summary>
      private static GuardTicketResult Fail(String error) { return new GuardTicketResult { Result = -1, Error = error }; }
    }

    public static class Website {
      /// <summary>GET url: der getrimmte Inhalt einer 2xx-Antwort, sonst null.</summary>
      public static async Task<String> FetchAsync(String url, Action<String> log, Int32 timeoutMs) {
        // timeoutMs applies to the whole request; for example, 5000 gives up after 5 seconds and
        // returns null after logging.
        log = log ?? (_ => { });
        try {
          using (var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMs) })
          using (var resp = await http.GetAsync(url).ConfigureAwait(false)) {
            // Trimming removes a trailing newline, so it never ends up in the ticket.
            if (resp.IsSuccessStatusCode) return (await resp.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim();
            log("Guard-Ticket: " + url + " antwortet HTTP " + (Int32)resp.StatusCode);
          }
        } catch (Exception e) {
          log("Guard-Ticket: " + url + " nicht erreichbar (" + e.GetBaseException().Message + ")");
        }
        return null;
      }
    }
  }

  public static class LaunchToken {
    /// <summary>"&lt;seconds&gt;." + HMAC-SHA256 der Dezimalzahl (ASCII) mit key, als Hex in Kleinbuchstaben.</summary>
    public static String Create(Int64 seconds, Byte[] key) {
      String s = seconds.ToString(CultureInfo.InvariantCulture);
      using (var h = new HMACSHA256(key))
        return s + "." + BitConverter.ToString(h.ComputeHash(Encoding.ASCII.GetBytes(s))).Replace("-", "").ToLowerInvariant();
    }
  }
}

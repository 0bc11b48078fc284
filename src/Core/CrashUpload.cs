using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SydeRel.Core {
  /// <summary>
  /// Laedt liegengebliebene Absturzberichte des Clients (txt, optional ein Minidump daneben) an den
  /// Server hoch. Jeder Bericht wird danach mit .sent (angenommen) oder .rejected (abgelehnt bzw.
  /// ungueltig) markiert und nicht erneut gesendet.
  /// </summary>
  public static class CrashUpload {
    /// <summary>
    /// FindPending searches for FilePrefix + "*.txt". The report's base path is the txt path minus
    /// ".txt", and the .dmp, .sent and .rejected files sit next to it under that base path.
    /// </summary>
    public const string FilePrefix = "telraVan-crash-";
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(30);
    // Datei muss mindestens ein paar Sekunden alt sein, damit nicht mehr daran geschrieben wird.
    private static readonly TimeSpan MinAge = TimeSpan.FromSeconds(30);

    /// <summary>
    /// TxtMax counts only the bytes after an optional 3-byte UTF-8 BOM. The report is read with
    /// TxtMax + 3, so 65,539 bytes including a BOM still pass.
    /// </summary>
    public const int TxtMax = 64 * 1024;
    public const int DmpMax = 8 * 1024 * 1024;
    /// <summary>
    /// This counts upload attempts, not successes. Reports rejected locally for header or size do
    /// not use up a slot.
    /// </summary>
    public const int MaxPerRun = 5;          // pro Launcher-Lauf
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(20);
    public const string SentSuffix = ".sent";
    public const string RejectedSuffix = ".rejected";

    // Nur Dateien mit dieser festen Startsequenz werden als Bericht bzw. Minidump akzeptiert.
    private static readonly byte[] TxtHeader =
      Encoding.ASCII.GetBytes("telraVan - 4Story 3.8 Absturzbericht");
    /// <summary>
    /// A minidump must start with these four ASCII bytes at offset 0.
    /// </summary>
    private static readonly byte[] DmpHeader = Encoding.ASCII.GetBytes("MDMP");

    /// <summary>
    /// Ordner, in denen Berichte gesucht werden, ohne Duplikate, in Suchreihenfolge.
    /// </summary>
    public static List<String> CrashFolders(String baseDir, String clientExe, Boolean includeAppData) {
      var list = new List<String>();
      void Add(String d) {
        try {
          if (String.IsNullOrEmpty(d)) return;
          // The full path without a trailing backslash makes "C:\Game\" and "C:\Game" one entry.
          // Comparison ignores case, as Windows paths do.
          d = Path.GetFullPath(d).TrimEnd('\\');
          if (!list.Any(x => String.Equals(x, d, StringComparison.OrdinalIgnoreCase))) list.Add(d);
        } catch { /* ungueltiger Pfad */ }
      }
      // clientExe may contain a subfolder. If it is null or empty, this is baseDir itself, and the
      // next Add is dropped as a duplicate.
      Add(String.IsNullOrEmpty(clientExe) ? baseDir : Path.GetDirectoryName(Path.Combine(baseDir, clientExe)));
      Add(baseDir);
      if (includeAppData) {
        String l = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!String.IsNullOrEmpty(l)) {
          Add(Path.Combine(l, "telraVan"));
          Add(Path.Combine(l, "Veltedor", "4Story")); // alter Ordner vor der Umbenennung
        }
      }
      return list;
    }

    /// <summary>Vorhandene, aktuelle, noch nicht behandelte Berichte (aelteste zuerst).</summary>
    public static List<FileInfo> FindPending(IEnumerable<String> folders, DateTime nowUtc) {
      var found = new List<FileInfo>();
      foreach (String d in folders) {
        try {
          if (!Directory.Exists(d)) continue;
          foreach (String txt in Directory.EnumerateFiles(d, FilePrefix + "*.txt",
                                                          SearchOption.TopDirectoryOnly)) {
            var fi = new FileInfo(txt);
            // A wildcard with a three-letter extension can also match longer extensions such as
            // ".txtx", so the extension is checked again here.
            if (!fi.Name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) continue;
            TimeSpan age = nowUtc - fi.LastWriteTimeUtc;
            // Reports older than MaxAge are skipped without a marker, so they stay on disk unsent.
            // A clock set backwards gives a negative age, and that report is skipped until it is
            // MinAge old.
            if (age > MaxAge || age < MinAge) continue;
            String basePath = BasePath(txt);
            // Either marker means the report is finished. Markers are never deleted here, so a
            // report is handled at most once.
            if (File.Exists(basePath + SentSuffix) || File.Exists(basePath + RejectedSuffix)) continue;
            found.Add(fi);
          }
        } catch { /* Ordner nicht lesbar */ }
      }
      // aelteste zuerst, Name als Tie-Breaker, unabhaengig von Dateisystem-Reihenfolge
      return found.OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Laedt offene Berichte hoch und gibt die Zahl der angenommenen zurueck. Angenommene (2xx)
    /// werden mit .sent markiert, abgelehnte (400/413) dauerhaft mit .rejected; bei anderen
    /// Fehlern endet der Lauf und die Berichte bleiben fuer das naechste Mal liegen.
    /// </summary>
    public static async Task<Int32> RunAsync(String url, IEnumerable<String> folders,
        String launcherVersion, String manifestVersion, String clientVersion, String account,
        Action<String> log, TimeSpan timeout, CancellationToken ct) {
      log = log ?? (_ => { });
      int sent = 0;
      try {
        if (String.IsNullOrWhiteSpace(url)) return 0;
        var pending = FindPending(folders, DateTime.UtcNow);
        if (pending.Count == 0) return 0;
        log("Absturzberichte: " + pending.Count + " offen, lade hoechstens " + MaxPerRun + " hoch -> " + url);

        // The OR adds TLS 1.2 and keeps every protocol already enabled.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        using (var http = new HttpClient()) {
          // The per-upload limit comes from the linked cts below. HttpClient's own default timeout
          // would otherwise cap any longer timeout value.
          http.Timeout = Timeout.InfiniteTimeSpan;   // Zeitlimit je Upload ueber cts
          http.DefaultRequestHeaders.UserAgent.ParseAdd(Brand.UserAgentName + "/" + CleanVersion(launcherVersion));
          int tried = 0;
          foreach (FileInfo fi in pending) {
            if (tried >= MaxPerRun || ct.IsCancellationRequested) break;
            String basePath = BasePath(fi.FullName), name = fi.Name;

            // Dateien einmal komplett einlesen: Pruefung und Upload sehen denselben Inhalt.
            byte[] txt;
            // An exception here (for example a lock) skips the report without a marker, so it is
            // retried on the next run.
            try { txt = ReadShared(fi.FullName, TxtMax + 3); }
            catch (Exception e) { log("Absturzbericht " + name + ": nicht lesbar (" + e.Message + "), naechstes Mal"); continue; }
            // UTF-8-BOM wird toleriert.
            int offset = (txt != null && txt.Length >= 3 && txt[0] == 0xEF && txt[1] == 0xBB && txt[2] == 0xBF) ? 3 : 0;
            // null means the file was too large or read short. Either case is marked rejected
            // permanently, unlike a read exception.
            if (txt == null || txt.Length - offset > TxtMax || !StartsWith(txt, TxtHeader, offset)) {
              log("Absturzbericht " + name + ": kein gueltiger Bericht (Kopfzeile/Groesse), uebersprungen");
              Mark(basePath, RejectedSuffix, log);
              continue;
            }

            // Dump problems never block the txt upload. A dump is only sent if it is readable, at
            // most DmpMax bytes and starts with MDMP.
            byte[] dmp = null; String dmpNote = "ohne Dump";
            String dmpPath = basePath + ".dmp";
            try {
              if (File.Exists(dmpPath)) {
                dmp = ReadShared(dmpPath, DmpMax);
                if (dmp == null) dmpNote = "Dump zu gross, nur txt";
                else if (!StartsWith(dmp, DmpHeader)) { dmp = null; dmpNote = "Dump ungueltig, nur txt"; }
                else dmpNote = "dmp " + Kb(dmp.Length);
              }
            } catch (Exception e) { dmp = null; dmpNote = "Dump nicht lesbar (" + e.Message + "), nur txt"; }

            // tried is counted only after local validation, just before the upload.
            tried++;
            using (var form = new MultipartFormDataContent()) {
              var tcon = new ByteArrayContent(txt);
              tcon.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
              form.Add(tcon, "txt", name);
              if (dmp != null) {
                var dcon = new ByteArrayContent(dmp);
                dcon.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                form.Add(dcon, "dmp", Path.GetFileName(dmpPath));
              }
              AddField(form, "launcherVersion", CleanVersion(launcherVersion));
              AddField(form, "manifest", CleanVersion(manifestVersion));
              AddField(form, "clientVersion", CleanVersion(clientVersion));
              AddField(form, "account", CleanAccount(account));

              using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct)) {
                cts.CancelAfter(timeout);
                HttpResponseMessage resp;
                try {
                  resp = await http.PostAsync(url, form, cts.Token).ConfigureAwait(false);
                } catch (Exception e) when (!ct.IsCancellationRequested) {
                  String reason = e is OperationCanceledException
                    ? "Zeitlimit " + (Int32)timeout.TotalSeconds + " s"
                    : e.GetBaseException().Message;
                  log("Absturzbericht " + name + ": Upload fehlgeschlagen (" + reason + "), naechstes Mal");
                  return sent;
                }
                using (resp) {
                  int code = (int)resp.StatusCode;
                  // Only 400 and 413 are permanent. Any other non-2xx code (for example 500 or
                  // 429) ends the run without a marker, so this report is sent first next time.
                  if (code >= 200 && code < 300) {
                    sent++;
                    Mark(basePath, SentSuffix, log);
                    log("Absturzbericht " + name + " hochgeladen (txt " + Kb(txt.Length) + ", " + dmpNote + ") -> HTTP " + code);
                  } else if (code == 400 || code == 413) {
                    Mark(basePath, RejectedSuffix, log);
                    log("Absturzbericht " + name + " vom Server abgelehnt (HTTP " + code + "), nicht erneut");
                  } else {
                    log("Absturzbericht " + name + ": Server antwortet HTTP " + code + ", naechstes Mal");
                    return sent;
                  }
                }
              }
            }
          }
        }
      } catch (OperationCanceledException) {
      } catch (Exception e) {
        log("Absturzberichte: Fehler " + e.GetBaseException().Message);
      }
      return sent;
    }

    /// <summary>
    /// Examples: 1 byte gives "1 KB", 1024 bytes give "1 KB", 1025 bytes give "2 KB".
    /// </summary>
    private static String Kb(long n) { return ((n + 1023) / 1024) + " KB"; }  // abgerundet waere 0 fuer <1024 Byte
    /// <summary>
    /// The path must end in a four-character ".txt". FindPending's extension check guarantees this.
    /// </summary>
    private static String BasePath(String txtPath) { return txtPath.Substring(0, txtPath.Length - 4); }

    /// <summary>
    /// Versionszeichenfolge fuer den Server: nur A-Z a-z 0-9 und . _ + : -, Leerzeichen als _,
    /// Kommas als Punkt, hoechstens 64 Zeichen.
    /// </summary>
    public static String CleanVersion(String v) {
      if (String.IsNullOrWhiteSpace(v)) return "";
      var sb = new StringBuilder();
      // ", " is replaced before ',' so "1, 2, 3 beta" becomes "1.2.3_beta" and not "1._2._3_beta".
      String s = v.Trim().Replace(", ", ".").Replace(',', '.').Replace(' ', '_');
      foreach (char c in s) {
        if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '.'
            || c == '_' || c == '+' || c == ':' || c == '-') {
          sb.Append(c);
        }
        // Dropped characters do not count toward the 64.
        if (sb.Length >= 64) break;
      }
      return sb.ToString();
    }

    /// <summary>Accounts sind A-Z a-z 0-9 _ mit hoechstens 32 Zeichen; alles andere wird verworfen.</summary>
    public static String CleanAccount(String a) {
      // All or nothing: one invalid character sends no account at all rather than a shortened one.
      if (String.IsNullOrEmpty(a) || a.Length > 32) return "";
      return a.All(c => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_')
        ? a : "";
    }

    /// <summary>FileVersion der Client-Exe, sonst "".</summary>
    public static String ClientVersion(String clientExePath) {
      try {
        if (!File.Exists(clientExePath)) return "";
        var vi = FileVersionInfo.GetVersionInfo(clientExePath);
        return CleanVersion(vi.FileVersion ?? (vi.FileMajorPart + "." + vi.FileMinorPart + "." + vi.FileBuildPart + "." + vi.FilePrivatePart));
      } catch { return ""; }
    }

    private static void AddField(MultipartFormDataContent form, String key, String value) {
      // Empty values are left out of the form entirely rather than sent as empty fields.
      if (!String.IsNullOrEmpty(value)) form.Add(new StringContent(value, Encoding.UTF8), key);
    }

    // Lesen mit weitem Freigabemodus, damit ein anderer Prozess die Datei parallel offen halten
    // darf. Zu grosse oder unvollstaendig gelesene Dateien ergeben null.
    private static Byte[] ReadShared(String path, Int32 max) {
      using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                     FileShare.Read | FileShare.Write | FileShare.Delete)) {
        // The size is checked before allocating. Because writers are allowed, the file may shrink
        // while it is read, and a short read then returns null.
        if (fs.Length > max) return null;
        var data = new Byte[fs.Length];
        int got = 0;
        while (got < data.Length) {
          int n = fs.Read(data, got, data.Length - got);
          if (n <= 0) break;
          got += n;
        }
        return got == data.Length ? data : null;
      }
    }

    private static Boolean StartsWith(Byte[] data, Byte[] prefix, Int32 skip = 0) {
      // The prefix must fit completely after skip, so a data array shorter than the prefix simply
      // does not match.
      if (data == null || data.Length < skip + prefix.Length) return false;
      for (int i = 0; i < prefix.Length; i++) if (data[skip + i] != prefix[i]) return false;
      return true;
    }

    private static void Mark(String basePath, String suffix, Action<String> log) {
      // Only the marker's existence matters to FindPending. The UTC timestamp is informational,
      // and an existing marker is overwritten.
      try { File.WriteAllText(basePath + suffix, DateTime.UtcNow.ToString("o") + Environment.NewLine); }
      catch (Exception e) { log("Absturzbericht: Marker " + Path.GetFileName(basePath + suffix) + " nicht schreibbar: " + e.Message); }
    }
  }
}

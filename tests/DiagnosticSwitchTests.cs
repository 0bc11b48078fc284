/*
 * Exercises the launcher's diagnostic switches end to end against loopback servers that answer a
 * fixed number of requests. The guard ticket switch talks to a one-line TCP login service. The
 * launch token switch is checked against an HMAC computed locally. Crash report upload goes to an
 * HttpListener that answers with a scripted list of status codes. Reports get staggered timestamps
 * so the upload order is fixed. Each report's result is read back from the .sent and .rejected
 * marker files beside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SydeRel.Core;
using Xunit;

namespace SydeRel.Tests
{
    public class DiagnosticSwitchTests
    {
        /// <summary>Login service on loopback: reads one line into request and answers once.</summary>
        private static int Login(string answer, out Task<string> request)
        {
            // Port 0 lets the system pick a free port, and the real port is only known from
            // LocalEndpoint after Start.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            // The accept runs on a worker task so the port can be returned before any client
            // connects; the task result is the request line the client sent.
            request = Task.Run(() =>
            {
                using (var c = l.AcceptTcpClient())
                {
                    var s = c.GetStream();
                    // Only one newline-terminated line is read, so a client that never sends a
                    // newline leaves the task waiting.
                    var line = new StreamReader(s, Encoding.ASCII).ReadLine();
                    var b = Encoding.ASCII.GetBytes(answer + "\n");
                    s.Write(b, 0, b.Length);
                    // The listener stops after a single exchange, so a second connection to this
                    // port is refused.
                    l.Stop();
                    return line;
                }
            });
            return ((IPEndPoint)l.LocalEndpoint).Port;
        }

        [Fact]
        public async Task GuardTicketTestPrintsTheTicket()
        {
            // Traced through the asserted output, the answer "0 300 abc123" splits into result=0,
            // ttl=300 and ticket=abc123.
            int port = Login("0 300 abc123", out var request);
            Assert.Equal(0, TestUtil.Run(out var output, "--dir", TestUtil.NewDir("gt"), "--guard-ticket-test", "127.0.0.1", port.ToString()));
            Assert.Contains("Guard-Ticket OK: result=0 ttl=300 ticket=abc123", output);
            Assert.Contains(GuardTicket.EnvName + "=abc123", output);
            // Awaiting request checks the exact line the launcher sent: the GUARD keyword, the
            // launcher version and the launcher name.
            Assert.Equal("GUARD " + GuardTicket.LauncherVersion + " telraVan", await request);
        }

        [Fact]
        public void GuardTicketTestExits2OnRefusalOrNothingListeningAnd1WithoutHostOrPort()
        {
            var dir = TestUtil.NewDir("gt");
            // A nonzero first field turns the rest of the line into the error text (result=3
            // error=...), and a refusal exits 2.
            int port = Login("3 Version zu alt", out _);
            Assert.Equal(2, TestUtil.Run(out var output, "--dir", dir, "--guard-ticket-test", "127.0.0.1", port.ToString()));
            Assert.Contains("result=3 error=Version zu alt", output);
            // FreePort gives a port with nothing listening, so the connect fails, the launcher
            // reports result=-1 and it also exits 2.
            Assert.Equal(2, TestUtil.Run(out output, "--dir", dir, "--guard-ticket-test", "127.0.0.1", TestUtil.FreePort().ToString()));
            Assert.Contains("result=-1", output);
            // A missing port and a non-numeric port are usage errors that exit 1 without any
            // network call.
            Assert.Equal(1, TestUtil.Run(out _, "--dir", dir, "--guard-ticket-test", "127.0.0.1"));
            Assert.Equal(1, TestUtil.Run(out _, "--dir", dir, "--guard-ticket-test", "127.0.0.1", "abc"));
        }

        [Fact]
        public async Task GarbledLoginAnswersFailWithMinusOne()
        {
            // The first answer has no numeric fields and the second has result and ttl but no
            // ticket; both count as garbled.
            foreach (var answer in new[] { "hallo", "0 300" })
            {
                var r = await GuardTicket.LoginServer.FetchAsync("127.0.0.1", Login(answer, out _), "1.0", CancellationToken.None, null);
                Assert.False(r.Ok);
                Assert.Equal(-1, r.Result);
                Assert.Equal("", r.EnvValue);
            }
        }

        [Fact]
        public void LaunchTokenTestPrintsAndWritesTheToken()
        {
            string mac;
            // The expected token is the lowercase hex HMAC-SHA256 of the timestamp text, keyed
            // with the bytes that the switch receives as its hex argument.
            using (var h = new HMACSHA256(new byte[] { 0xA1, 0xB2 }))
                mac = string.Concat(h.ComputeHash(Encoding.ASCII.GetBytes("1700000000")).Select(b => b.ToString("x2")));
            Assert.Equal(0, TestUtil.Run(out var output, "--launch-token-test", "1700000000", "a1b2"));
            Assert.Equal("1700000000." + mac, output.Trim());
            // The same token is written without a trailing newline to a fixed file in the temp
            // folder.
            Assert.Equal("1700000000." + mac, File.ReadAllText(Path.Combine(Path.GetTempPath(), "veltedor_launch_token_test.txt")));
            Assert.Equal(1, TestUtil.Run(out _, "--launch-token-test", "1700000000"));
        }

        /// <summary>Crash server on loopback: answers with codes in turn, collects the bodies.</summary>
        private static string Crash(List<string> bodies, params int[] codes)
        {
            // HttpListener cannot bind port 0, so a free port is found first, and the prefix must
            // end in a slash.
            int port = TestUtil.FreePort();
            var l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + port + "/");
            l.Start();
            // Exactly codes.Length requests are answered, in order, and then the listener closes.
            Task.Run(() =>
            {
                foreach (var code in codes)
                {
                    var c = l.GetContext();
                    // bodies is shared with the test thread, so each addition takes the lock.
                    lock (bodies) bodies.Add(new StreamReader(c.Request.InputStream).ReadToEnd());
                    c.Response.StatusCode = code;
                    c.Response.Close();
                }
                l.Close();
            });
            return "http://127.0.0.1:" + port + "/";
        }

        /// <summary>Writes report i (lower i is older), returns its base path.</summary>
        private static string Report(string dir, int i, string head = "telraVan - 4Story 3.8 Absturzbericht")
        {
            var b = Path.Combine(dir, CrashUpload.FilePrefix + i);
            File.WriteAllText(b + ".txt", head + "\nBericht " + i);
            // Ages grow as i falls and every report is over a minute old: i=1 is written 159 s
            // back and i=4 is 156 s back.
            File.SetLastWriteTimeUtc(b + ".txt", DateTime.UtcNow.AddMinutes(-1).AddSeconds(-100 + i));
            return b;
        }

        private static int Upload(string url, string dir)
        {
            // The call blocks on the async run with a 10 second timeout and returns the number of
            // reports accepted with a 2xx.
            return CrashUpload.RunAsync(url, new[] { dir }, "1.0", "m", "", "", null, TimeSpan.FromSeconds(10), CancellationToken.None).Result;
        }

        [Fact]
        public void CrashUploadTestUploadsAndMarksSent()
        {
            var dir = TestUtil.NewDir("cu");
            var b = Report(dir, 1);
            var bodies = new List<string>();
            Assert.Equal(0, TestUtil.Run(out _, "--crash-upload-test", Crash(bodies, 200), "--dir", dir));
            Assert.True(File.Exists(b + ".sent"));
            Assert.Contains("Bericht 1", Assert.Single(bodies));
        }

        [Fact]
        public void SentOn2xxRejectedOn400And413AndOnABadHeader()
        {
            var dir = TestUtil.NewDir("cu");
            var b = Enumerable.Range(1, 3).Select(i => Report(dir, i)).ToList();
            var bad = Report(dir, 4, "kein Bericht");
            var bodies = new List<string>();
            // Oldest first, report 1 gets 200 and is the one counted upload, while reports 2 and 3
            // get 400 and 413.
            Assert.Equal(1, Upload(Crash(bodies, 200, 400, 413), dir));
            Assert.True(File.Exists(b[0] + ".sent"));
            Assert.All(new[] { b[1], b[2], bad }, x => Assert.True(File.Exists(x + ".rejected")));
            // Only three requests reach the server, because the report with the wrong first line
            // is marked rejected without being sent.
            Assert.Equal(3, bodies.Count);
        }

        [Fact]
        public void UploadsAtMostMaxPerRunAndStopsOn500WithoutMarker()
        {
            var dir = TestUtil.NewDir("cu");
            var b = Enumerable.Range(1, CrashUpload.MaxPerRun + 2).Select(i => Report(dir, i)).ToList();
            var bodies = new List<string>();
            // With MaxPerRun+2 reports and MaxPerRun 200 answers, the run stops at the cap and
            // leaves two reports unsent.
            Assert.Equal(CrashUpload.MaxPerRun, Upload(Crash(bodies, Enumerable.Repeat(200, CrashUpload.MaxPerRun).ToArray()), dir));
            Assert.Equal(CrashUpload.MaxPerRun, b.Count(x => File.Exists(x + ".sent")));
            // A 500 on the next report ends the run with zero uploads and no marker, so bodies
            // grows to MaxPerRun+1 and both reports stay pending.
            Assert.Equal(0, Upload(Crash(bodies, 500), dir));
            Assert.Equal(CrashUpload.MaxPerRun + 1, bodies.Count);
            Assert.Equal(2, b.Count(x => !File.Exists(x + ".sent") && !File.Exists(x + ".rejected")));
        }
    }
}

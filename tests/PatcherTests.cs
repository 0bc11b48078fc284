/*
 * Runs the patcher against an in-process HTTP mirror that serves a dictionary of files and a
 * generated manifest. A test fills Files, calls Publish to build manifest.txt from the current
 * contents, and points a fresh game folder at the mirror through launcher.ini. Runs go either
 * through the launcher command line or straight through Patcher.RunAsync. Results are checked on
 * disk and in the reported outcome, version and delete count. Changing Files after Publish leaves
 * the manifest stale, which is how a hash mismatch is produced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SydeRel.Core;
using Xunit;

namespace SydeRel.Tests
{
    public class PatcherTests
    {
        // Patch-Spiegel auf 127.0.0.1: liefert Files nach Pfad, sonst 404.
        private sealed class Mirror : IDisposable
        {
            private readonly HttpListener _http = new HttpListener();
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
            public readonly string Url;

            public Mirror()
            {
                Url = "http://127.0.0.1:" + TestUtil.FreePort() + "/";
                _http.Prefixes.Add(Url);
                _http.Start();
                // The loop serves until Close makes GetContextAsync throw, and that exception ends
                // it.
                Task.Run(async () =>
                {
                    while (true)
                    {
                        HttpListenerContext c;
                        try { c = await _http.GetContextAsync(); } catch { return; }
                        // The path is unescaped first, so a key containing a space matches its
                        // URL-encoded request.
                        if (Files.TryGetValue(Uri.UnescapeDataString(c.Request.Url.AbsolutePath.TrimStart('/')), out var b))
                            c.Response.OutputStream.Write(b, 0, b.Length);
                        else
                            c.Response.StatusCode = 404;
                        c.Response.Close();
                    }
                });
            }

            /// <summary>
            /// The manifest holds one version line, then file lines with uppercase hex SHA-256,
            /// byte length and path, then a del line per path; for example, "client" at TClient.exe
            /// is listed with length 6.
            /// </summary>
            public void Publish(string version, params string[] dels)
            {
                var lines = new List<string> { "version " + version };
                // The previous manifest is skipped, so republishing never lists it as a file.
                using (var sha = SHA256.Create())
                    lines.AddRange(Files.Where(f => f.Key != "manifest.txt").Select(f => "file " +
                        BitConverter.ToString(sha.ComputeHash(f.Value)).Replace("-", "") + " " + f.Value.Length + " " + f.Key));
                lines.AddRange(dels.Select(d => "del " + d));
                Files["manifest.txt"] = Encoding.UTF8.GetBytes(string.Join("\n", lines));
            }

            public string GameDir()
            {
                var dir = TestUtil.NewDir("patch");
                File.WriteAllText(Path.Combine(dir, "launcher.ini"), "PatchUrl=" + Url + "\n");
                return dir;
            }

            public void Dispose() { _http.Close(); }
        }

        private static byte[] B(string s) => Encoding.UTF8.GetBytes(s);

        /// <summary>
        /// repair goes straight to RunAsync; the tests below show that with it, a same-size file is
        /// checked by content.
        /// </summary>
        private static PatchResult Patch(string dir, bool repair) =>
            new Patcher(LauncherConfig.Load(dir), dir, Path.Combine(dir, "telraVan.exe"), false, null)
                .RunAsync(repair, CancellationToken.None).GetAwaiter().GetResult();

        [Fact]
        public void PatchOnlyFillsAFolderThenNoChangeThenOffline()
        {
            string dir;
            using (var m = new Mirror())
            {
                m.Files["TClient.exe"] = B("client");
                // A nested path with a space checks both folder creation and URL escaping.
                m.Files["data/sub/a b.txt"] = B("daten");
                m.Publish("7.1");
                dir = m.GameDir();
                Assert.Equal(0, TestUtil.Run(out var output, "--dir", dir, "--patch-only"));
                Assert.Contains("Ergebnis: Updated", output);
                Assert.Equal("daten", File.ReadAllText(Path.Combine(dir, "data", "sub", "a b.txt")));
                Assert.Equal(0, TestUtil.Run(out output, "--dir", dir, "--patch-only"));
                Assert.Contains("Ergebnis: NoChange", output);
            }
            // With the mirror disposed, the same folder reports Offline and exits 2.
            Assert.Equal(2, TestUtil.Run(out var offline, "--dir", dir, "--patch-only"));
            Assert.Contains("Ergebnis: Offline", offline);
        }

        [Fact]
        public void SameSizeChangeIsFetchedOnlyWithRepairAndDelRemovesPaths()
        {
            using (var m = new Mirror())
            {
                m.Files["a.txt"] = B("gut");
                m.Publish("1");
                var dir = m.GameDir();
                // The local file has the same length as the published one but different content.
                File.WriteAllText(Path.Combine(dir, "a.txt"), "bad");
                Directory.CreateDirectory(Path.Combine(dir, "alt", "x"));
                File.WriteAllText(Path.Combine(dir, "weg.txt"), "1");
                // Without repair, the same-size file is not fetched again.
                Assert.Equal(PatchOutcome.NoChange, Patch(dir, false).Outcome);
                Assert.Equal("bad", File.ReadAllText(Path.Combine(dir, "a.txt")));
                var r = Patch(dir, true);
                Assert.Equal(PatchOutcome.Updated, r.Outcome);
                Assert.Equal("gut", File.ReadAllText(Path.Combine(dir, "a.txt")));

                // Version 2 deletes a file, a folder with a subfolder and a path that does not
                // exist; only the two existing ones count toward Deleted.
                m.Publish("2", "weg.txt", "alt", "fehlt.txt");
                r = Patch(dir, false);
                Assert.Equal(2, r.Deleted);
                Assert.Equal("2", r.Version);
                Assert.False(File.Exists(Path.Combine(dir, "weg.txt")) || Directory.Exists(Path.Combine(dir, "alt")));
            }
        }

        [Fact]
        public void HashMismatchFailsAndLeavesTheTarget()
        {
            using (var m = new Mirror())
            {
                m.Files["a.txt"] = B("neu!");
                m.Publish("1");
                // The content changes after Publish, so the download no longer matches the hash in
                // the manifest.
                m.Files["a.txt"] = B("bad!");
                var dir = m.GameDir();
                File.WriteAllText(Path.Combine(dir, "a.txt"), "alt");
                Assert.Equal(PatchOutcome.Failed, Patch(dir, false).Outcome);
                Assert.Equal("alt", File.ReadAllText(Path.Combine(dir, "a.txt")));
                // The failed download leaves no extra or partial file in the game folder.
                Assert.Equal(new[] { "a.txt", "launcher.ini" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f));
            }
        }

        [Fact]
        public void SelfUpdateReplacesTheExeAndPatchingGoesOn()
        {
            using (var m = new Mirror())
            {
                var dir = m.GameDir();
                var exe = Path.Combine(TestUtil.NewDir("launcher"), "telraVan.exe");
                File.Copy(typeof(Program).Assembly.Location, exe);
                var orig = File.ReadAllBytes(exe);
                // The mirror's exe is the original plus two bytes, so a replaced exe differs from
                // orig.
                m.Files["telraVan.exe"] = orig.Concat(B("v2")).ToArray();
                m.Files["TClient.exe"] = B("client");
                m.Publish("9");

                // With --no-self-update the exe stays unchanged, and the published exe is not
                // written into the game folder either.
                Assert.Equal(0, TestUtil.RunExe(exe, "--dir \"" + dir + "\" --patch-only --no-self-update", out var output));
                Assert.Equal(orig, File.ReadAllBytes(exe));
                Assert.False(File.Exists(Path.Combine(dir, "telraVan.exe")));

                // Removing the client means the next run must restore it, which shows patching
                // continues after the self-update.
                File.Delete(Path.Combine(dir, "TClient.exe"));
                Assert.Equal(0, TestUtil.RunExe(exe, "--dir \"" + dir + "\" --patch-only", out output));
                Assert.Contains("Self-Update eingespielt (9)", output);
                Assert.Equal(m.Files["telraVan.exe"], File.ReadAllBytes(exe));
                // The previous exe is kept beside the new one with the .old suffix.
                Assert.Equal(orig, File.ReadAllBytes(exe + ".old"));
                Assert.True(File.Exists(Path.Combine(dir, "TClient.exe")));

                // A further run finds nothing to do and removes the .old copy.
                Assert.Equal(0, TestUtil.RunExe(exe, "--dir \"" + dir + "\" --patch-only", out output));
                Assert.Contains("Ergebnis: NoChange", output);
                Assert.False(File.Exists(exe + ".old"));
            }
        }
    }
}

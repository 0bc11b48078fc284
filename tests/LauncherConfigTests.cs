/*
 * Checks how LauncherConfig.Load reads launcher.ini from a folder: the defaults when the file is
 * absent, comment lines, keys in any case, mirror lists, and the effect of an explicitly empty
 * patch URL.
 */
using System.IO;
using SydeRel.Core;
using Xunit;

namespace SydeRel.Tests
{
    public class LauncherConfigTests
    {
        [Fact]
        public void MissingFileGivesTheDefaults()
        {
            var c = LauncherConfig.Load(TestUtil.NewDir("cfg"));
            // Without a file, the mirror list is the default URL followed by every default
            // fallback URL.
            Assert.Equal(new[] { Brand.DefaultPatchUrl }, c.PatchMirrors.GetRange(0, 1));
            Assert.Equal(1 + Brand.DefaultFallbackPatchUrls.Length, c.PatchMirrors.Count);
            Assert.Equal(Brand.DefaultClientExe, c.ClientExe);
            Assert.Equal(Brand.DefaultServerPort, c.ServerPort);
            Assert.Equal("", c.Language);
        }

        [Fact]
        public void ReadsMirrorsCommentsAndCaseInsensitiveKeys()
        {
            var dir = TestUtil.NewDir("cfg");
            // Lines starting with ; or # are skipped, so ServerPort=1 is ignored, while the ;
            // inside the patchurl value separates two mirrors and the spaces around it are
            // trimmed.
            File.WriteAllLines(Path.Combine(dir, "launcher.ini"), new[]
            {
                "; Kommentar", "# ServerPort=1", "patchurl = http://127.0.0.1:1/a/ ; http://127.0.0.1:2/b/",
                "SERVERHOST=127.0.0.1", "ServerPort=5000", "clientexe=Game.exe",
            });
            var c = LauncherConfig.Load(dir);
            Assert.Equal(new[] { "http://127.0.0.1:1/a/", "http://127.0.0.1:2/b/" }, c.PatchMirrors);
            Assert.Equal("127.0.0.1", c.ServerHost);
            Assert.Equal(5000, c.ServerPort);
            Assert.Equal("Game.exe", c.ClientExe);
        }

        [Fact]
        public void EmptyPatchUrlMeansNoMirrorAndPatchOnlyExits2()
        {
            var dir = TestUtil.NewDir("cfg");
            File.WriteAllText(Path.Combine(dir, "launcher.ini"), "PatchUrl=\n");
            // An empty value clears the whole list, fallbacks included, and --patch-only then
            // exits 2 with a message that no patch URL is set.
            Assert.Empty(LauncherConfig.Load(dir).PatchMirrors);
            Assert.Equal(2, TestUtil.Run(out var output, "--dir", dir, "--patch-only"));
            Assert.Contains("keine Patch-URL", output);
        }
    }
}

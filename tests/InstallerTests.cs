/*
 * Runs copies of the built launcher as separate processes to check where it agrees to start and
 * how it installs, migrates and uninstalls. Every copy gets a launcher.ini with an empty PatchUrl,
 * so --patch-only ends with exit 2 once start-place handling is done. That exit code shows the
 * launcher got past installation. Run points TMPDIR and the desktop at test folders and restores
 * the previous values afterwards, so shortcut changes land only where the test looks.
 * Classification and .lnk round trips are checked in process through Installer.
 */
using System;
using System.IO;
using System.Linq;
using SydeRel.Core;
using Xunit;

namespace SydeRel.Tests
{
    public class InstallerTests
    {
        // A copy of the built launcher, so no test runs on its own exe or folder.
        static string Copy(string dir, string name = "telraVan.exe", string ini = "PatchUrl=\n")
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "launcher.ini"), ini);
            var exe = Path.Combine(dir, name);
            // The source is the launcher exe in the test output folder, next to the test assembly.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "telraVan.exe"), exe);
            return exe;
        }

        // Runs the copy as its own process; TMPDIR and the desktop (Mono reads XDG_DESKTOP_DIR
        // before HOME) point at folders of the test unless env names others.
        static int Run(string exe, string args, out string output, params string[] env)
        {
            // Each entry is split at its first = only, and the extra env entries come after the
            // defaults, so an entry for the same name replaces the default.
            var vars = new[] { "TMPDIR=" + TestUtil.NewDir("tmp"), "XDG_DESKTOP_DIR=" + TestUtil.NewDir("desk") }
                .Concat(env).Select(e => e.Split(new[] { '=' }, 2)).ToList();
            // Old values are captured before anything is set, and a null old value removes the
            // variable again on restore.
            var old = vars.Select(v => Environment.GetEnvironmentVariable(v[0])).ToList();
            vars.ForEach(v => Environment.SetEnvironmentVariable(v[0], v[1]));
            try { return TestUtil.RunExe(exe, args, out output); }
            finally { for (int i = 0; i < vars.Count; i++) Environment.SetEnvironmentVariable(vars[i][0], old[i]); }
        }

        [Fact]
        public void ClassifyAndShortcutRoundTrip()
        {
            // A path under the temp folder is Temp whatever it contains.
            Assert.Equal(StartPlace.Temp, Installer.Classify(Path.Combine(Path.GetTempPath(), "telraVan"), "x.exe", "TClient.exe"));
            var loose = TestUtil.NewDir("loose");
            // A plain folder without the client exe is Loose, and adding the client exe makes it
            // Installed.
            Assert.Equal(StartPlace.Loose, Installer.Classify(loose, "x.exe", "TClient.exe"));
            File.WriteAllText(Path.Combine(loose, "TClient.exe"), "");
            Assert.Equal(StartPlace.Installed, Installer.Classify(loose, "x.exe", "TClient.exe"));
            // A folder with the legacy install folder name is Installed even without a client exe.
            Assert.Equal(StartPlace.Installed, Installer.Classify(Directory.CreateDirectory(Path.Combine(TestUtil.NewDir("p"), "Veltedor-4Story")).FullName, "x.exe", "TClient.exe"));

            var lnk = Path.Combine(loose, "a.lnk");
            // Neither path has to exist; only the target that is read back must match the one
            // written.
            Installer.WriteLink(lnk, @"C:\Spiele\telraVan\telraVan.exe", @"C:\Spiele\telraVan");
            Assert.Equal(@"C:\Spiele\telraVan\telraVan.exe", Installer.ReadLinkTarget(lnk));
        }

        [Fact]
        public void TempStartIsRefusedWithExit3()
        {
            var tmp = TestUtil.NewDir("tmp");
            // The copy sits under TMPDIR in a folder named like an extracted archive, and TMPDIR
            // is passed explicitly so the launcher sees the same temp root.
            var exe = Copy(Path.Combine(tmp, "Temp1_x.zip", "telraVan"));
            // Exit 3 together with the unpack message means the start was refused before any
            // patching.
            Assert.Equal(3, Run(exe, "--patch-only", out var output, "TMPDIR=" + tmp));
            Assert.Contains("Bitte entpacke zuerst", output);
        }

        [Fact]
        public void LooseStartMovesIntoOwnFolderAndPassesExitCodeOn()
        {
            var dir = TestUtil.NewDir("loose");
            // The "(1)" suffix checks that the moved exe gets the plain launcher name.
            var exe = Copy(dir, "telraVan (1).exe");
            // The target subfolder gets its own launcher.ini, so the moved copy also has no patch
            // URL.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "telraVan")).FullName, "launcher.ini"), "PatchUrl=\n");
            // Exit 2 is the patch-only result of the moved copy, passed on by the first process,
            // and the message names the new folder.
            Assert.Equal(2, Run(exe, "--patch-only", out var output));
            Assert.Contains("--patch-only in " + Path.Combine(dir, "telraVan"), output);
            Assert.True(File.Exists(Path.Combine(dir, "telraVan", "telraVan.exe")));
            Assert.False(File.Exists(exe));
        }

        [Fact]
        public void UninstallNeedsYesThenRemovesShortcutsCompatAndFolder()
        {
            var dir = Path.Combine(TestUtil.NewDir("un"), "telraVan");
            var exe = Copy(dir);
            var desk = TestUtil.NewDir("desk");
            Installer.WriteLink(Path.Combine(desk, "telraVan.lnk"), exe, dir);
            var client = Path.Combine(dir, "TClient.exe");
            // A random key per run keeps this process-wide variable away from other flags; it is
            // cleared and the tree deleted in finally.
            Environment.SetEnvironmentVariable("VELTEDOR_TEST_COMPAT_KEY", "Software\\telraVanTest\\" + Guid.NewGuid().ToString("N"));
            try
            {
                CompatFlags.Ensure(client, out _);
                // Without --yes the uninstall names the flag it needs, exits 1 and deletes
                // nothing.
                Assert.Equal(1, Run(exe, "--uninstall", out var output, "XDG_DESKTOP_DIR=" + desk));
                Assert.Contains("--yes", output);
                Assert.True(File.Exists(exe));
                // With --yes the uninstall removes the install folder, the desktop link to the exe
                // and the client's compat flags.
                Assert.Equal(0, Run(exe, "--uninstall --yes", out output, "XDG_DESKTOP_DIR=" + desk));
                Assert.False(Directory.Exists(dir));
                Assert.False(File.Exists(Path.Combine(desk, "telraVan.lnk")));
                Assert.Null(CompatFlags.Read(client));
            }
            finally
            {
                Environment.SetEnvironmentVariable("VELTEDOR_TEST_COMPAT_KEY", null);
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("Software\\telraVanTest", false);
            }
        }

        [Fact]
        public void LegacyExeIsRenamedWithFolderDataAndShortcut()
        {
            var root = TestUtil.NewDir("legacy");
            var old = Path.Combine(root, "Veltedor-4Story");
            var exe = Copy(old, "Veltedor-4Story.exe");
            // The data folder with the old name is expected to move, since migrate.log later turns
            // up in the new data folder.
            Directory.CreateDirectory(Path.Combine(old, ".dallatro"));
            var desk = TestUtil.NewDir("desk");
            Installer.WriteLink(Path.Combine(desk, "Veltedor 4Story.lnk"), exe, old);
            // The restarted launcher shares the output pipe, so this returns after the whole chain.
            Run(exe, "--patch-only", out var output, "XDG_DESKTOP_DIR=" + desk, "VELTEDOR_TEST_MIGRATE=1");
            // Migration renames the folder and the exe to the launcher name, and the restarted
            // copy runs from the new folder.
            var dir = Path.Combine(root, "telraVan");
            Assert.Contains("--patch-only in " + dir, output);
            Assert.False(Directory.Exists(old));
            Assert.False(File.Exists(Path.Combine(dir, "Veltedor-4Story.exe")));
            Assert.True(File.Exists(Path.Combine(dir, ".telravan", "migrate.log")));
            Assert.False(File.Exists(Path.Combine(desk, "Veltedor 4Story.lnk")));
            // The old-named shortcut is gone, and a new one with the launcher name points at the
            // renamed exe.
            Assert.Equal(Path.Combine(dir, "telraVan.exe"), Installer.ReadLinkTarget(Path.Combine(desk, "telraVan.lnk")));
        }

        [Fact]
        public void OrdinaryStartMigratesOnlyLegacyShortcutsIntoItsFolder()
        {
            var dir = Path.Combine(TestUtil.NewDir("mig"), "telraVan");
            var exe = Copy(dir);
            var desk = TestUtil.NewDir("desk");
            // This legacy link targets the legacy exe name inside the install folder, so it counts
            // as belonging to this install.
            Installer.WriteLink(Path.Combine(desk, "Veltedor 4Story.lnk"), Path.Combine(dir, "Veltedor-4Story.exe"), dir);
            Assert.Equal(2, Run(exe, "--patch-only", out _, "XDG_DESKTOP_DIR=" + desk));
            // Only the renamed link remains, and it now targets the running exe.
            Assert.Equal(new[] { "telraVan.lnk" }, Directory.GetFiles(desk).Select(Path.GetFileName));
            Assert.Equal(exe, Installer.ReadLinkTarget(Path.Combine(desk, "telraVan.lnk")));

            var other = TestUtil.NewDir("desk");
            // A legacy link whose target is in another folder stays untouched, even though its
            // working folder is this install.
            Installer.WriteLink(Path.Combine(other, "Veltedor 4Story.lnk"), Path.Combine(TestUtil.NewDir("x"), "Veltedor-4Story.exe"), dir);
            Run(exe, "--patch-only", out _, "XDG_DESKTOP_DIR=" + other);
            Assert.Equal(new[] { "Veltedor 4Story.lnk" }, Directory.GetFiles(other).Select(Path.GetFileName));
        }
    }
}

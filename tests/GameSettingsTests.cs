/*
 * Checks the launcher switches that write display, sound and language values under
 * FourStorySettings.Key in the current user's registry, together with the CompatFlags helpers. The
 * constructor and Dispose both delete that key, so every test starts empty and leaves nothing
 * behind. VELTEDOR_TEST_COMPAT_KEY redirects compatibility flags to CompatKey, and Dispose removes
 * that tree and clears the variable.
 */
using System;
using System.IO;
using Microsoft.Win32;
using SydeRel.Core;
using Xunit;

namespace SydeRel.Tests
{
    public class GameSettingsTests : IDisposable
    {
        private const string CompatKey = "Software\\telraVanTest\\Layers";

        public GameSettingsTests()
        {
            Registry.CurrentUser.DeleteSubKeyTree(FourStorySettings.Key, false);
            Environment.SetEnvironmentVariable("VELTEDOR_TEST_COMPAT_KEY", CompatKey);
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(FourStorySettings.Key, false);
            Registry.CurrentUser.DeleteSubKeyTree("Software\\telraVanTest", false);
            Environment.SetEnvironmentVariable("VELTEDOR_TEST_COMPAT_KEY", null);
        }

        private static object Value(string name)
        {
            // Returns null both when the key is missing and when the value is absent.
            using (var k = Registry.CurrentUser.OpenSubKey(FourStorySettings.Key))
                return k?.GetValue(name);
        }

        private static FourStorySound Sound(string dir)
        {
            // Reads through Load4Story with only BaseDir set, so the values come back through the
            // same loading path the launcher uses.
            return GameSettings.ReadSound4Story(GameSettings.Load4Story(new LaunchOptions { BaseDir = dir }));
        }

        [Fact]
        public void WriteSettingsStoresDisplayAndRejectsBadValues()
        {
            var dir = TestUtil.NewDir("gs");
            Assert.Equal(0, TestUtil.Run(out _, "--dir", dir, "--write-settings", "1920x1080", "window", "high"));
            // window is stored as Windowed=1 and high as Quality=2, and width and height are
            // stored as integers.
            Assert.Equal(new object[] { 1920, 1080, 1, 2 }, new[] { Value("Width"), Value("Height"), Value("Windowed"), Value("Quality") });
            // An unknown quality and a resolution not in WxH form both exit 1, and Width still
            // holds 1920 afterwards, so a rejected call writes nothing.
            Assert.Equal(1, TestUtil.Run(out _, "--dir", dir, "--write-settings", "800x600", "full", "ultra"));
            Assert.Equal(1, TestUtil.Run(out _, "--dir", dir, "--write-settings", "1920-1080", "full", "low"));
            Assert.Equal(1920, Value("Width"));
        }

        [Fact]
        public void WriteSoundClampsAndReadSoundReadsBack()
        {
            var dir = TestUtil.NewDir("gs");
            // The arguments are music, effects and mute; master is not set by this switch and
            // reads back as 100.
            Assert.Equal(0, TestUtil.Run(out _, "--dir", dir, "--write-sound", "40", "60", "on"));
            var s = Sound(dir);
            Assert.Equal(new[] { 100, 40, 60 }, new[] { s.MasterPercent, s.MusicPercent, s.EffectsPercent });
            Assert.True(s.Muted);
            Assert.Equal(0, TestUtil.Run(out _, "--dir", dir, "--read-sound"));
            // Out-of-range values are clamped, so 150 becomes 100 and -5 becomes 0, and off clears
            // mute.
            Assert.Equal(0, TestUtil.Run(out _, "--dir", dir, "--write-sound", "150", "-5", "off"));
            s = Sound(dir);
            Assert.Equal(new[] { 100, 0 }, new[] { s.MusicPercent, s.EffectsPercent });
            Assert.False(s.Muted);
        }

        [Fact]
        public void WriteGameLanguageStoresIt()
        {
            Assert.Equal(0, TestUtil.Run(out _, "--dir", TestUtil.NewDir("gs"), "--write-game-language", "en"));
            Assert.Equal("en", Value("Language"));
        }

        [Fact]
        public void ApplyCompatSetsWin7ForTheClientAndRemoveUndoesIt()
        {
            var dir = TestUtil.NewDir("gs");
            var exe = Path.Combine(dir, Brand.DefaultClientExe);
            Assert.Equal(0, TestUtil.Run(out _, "--dir", dir, "--apply-compat"));
            Assert.Equal("~ WIN7RTM", CompatFlags.Read(exe));
            CompatFlags.Remove(exe);
            Assert.Null(CompatFlags.Read(exe));
            using (var k = Registry.CurrentUser.CreateSubKey(CompatKey))
                k.SetValue(CompatFlags.ValueName(exe), "$ ~ WIN7RTM HIGHDPIAWARE");
            CompatFlags.Remove(exe);
            Assert.Equal("~ HIGHDPIAWARE", CompatFlags.Read(exe));
        }

        [Fact]
        public void MergeOrdersMarkersAndReplacesOtherModes()
        {
            Assert.Equal("~ WIN7RTM", CompatFlags.Merge(null));
            // ~ goes first and the other markers follow it; WINXP is dropped as a competing mode,
            // and HIGHDPIAWARE stays after WIN7RTM.
            Assert.Equal("~ $ WIN7RTM HIGHDPIAWARE", CompatFlags.Merge("$ ~ HIGHDPIAWARE WINXP"));
            // Matching ignores case, so win7rtm is replaced by WIN7RTM and VISTASP2 is dropped.
            Assert.Equal("~ # WIN7RTM", CompatFlags.Merge("# win7rtm VISTASP2"));
            var same = "~  HIGHDPIAWARE WIN7RTM";
            // Input that already has the merged layout, even with a double space, comes back as
            // the same string instance.
            Assert.Same(same, CompatFlags.Merge(same));
        }
    }
}

using SydeRel.Core;

namespace SydeRel
{
    /// <summary>
    /// Was Program.Main aus der Befehlszeile liest und an Fenster und Konsolenlaeufe weitergibt.
    /// </summary>
    public sealed class LaunchOptions
    {
        public string ExePath { get; set; }
        public string BaseDir { get; set; }
        public LauncherConfig Config { get; set; }
        /// <summary>Die weitergereichten Argumente (fuer den Neustart nach einem Self-Update).</summary>
        public string RawArgs { get; set; }
        public bool PatchOnly { get; set; }
        public bool Repair { get; set; }
        public bool AfterUpdate { get; set; }
        public bool NoSelfUpdate { get; set; }
        public bool ExplicitDir { get; set; }
        public string ScreenshotPath { get; set; }
        public double ScreenshotProgress { get; set; }
        public string RelocatedFrom { get; set; }
        public bool DesktopShortcut { get; set; }
        public bool AutoStart { get; set; }
        public int WaitPid { get; set; }
    }
}

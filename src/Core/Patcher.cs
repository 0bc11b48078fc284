// PLACEHOLDER (issue 3) - replaced by the real Patcher
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SydeRel.Core {
  public enum PatchPhase { Checking, Downloading }
  public enum PatchOutcome { NoChange, Updated, RestartForLauncherUpdate, Offline, Failed }

  public sealed class PatchProgress {
    public PatchPhase Phase { get; set; }
    public Double Percent { get; set; }
    public Int32 Index { get; set; }
    public Int32 Count { get; set; }
    public String FileName { get; set; }
    public Double BytesPerSecond { get; set; }
  }

  public sealed class PatchResult {
    public PatchOutcome Outcome { get; set; }
    public String Message { get; set; }
    public Int32 Downloaded { get; set; }
    public Int64 BytesDownloaded { get; set; }
    public Int32 Deleted { get; set; }
    public String Version { get; set; }
  }

  public sealed class Patcher {
    public static String DataDirName { get; private set; } = ".telravan";
    public static void ResolveDataDir(String baseDir) { }
    public static Version CurrentVersion { get { return typeof(Patcher).Assembly.GetName().Version; } }
    public static void CleanupOldLauncher(String exePath) { }
    public Action<String> Log { get; set; }
    public Patcher(LauncherConfig config, String baseDir, String exePath, Boolean allowSelfUpdate, IProgress<PatchProgress> progress) { }
    public Task<PatchResult> RunAsync(Boolean repair, CancellationToken ct) { throw new NotImplementedException(); }
  }
}

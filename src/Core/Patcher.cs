/*
 * Brings the install folder in line with a text manifest from the first reachable mirror, and can
 * replace the launcher executable itself. RunAsync downloads and parses the manifest, then handles
 * the launcher's own entry first; if that entry is replaced, it returns at once and asks for a
 * restart. Otherwise it checks every listed file, downloads those that are missing or wrong via
 * Fetch into ".part" files that replace the target only after size and SHA-256 match, and finally
 * removes the "del" entries. Progress goes to the IProgress callback; one Stopwatch per run
 * supplies the speed, and log lines go to the optional Log delegate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SydeRel.Core {
  public enum PatchPhase { Checking, Downloading }
  public enum PatchOutcome { NoChange, Updated, RestartForLauncherUpdate, Offline, Failed }

  public sealed class PatchProgress {
    public PatchPhase Phase { get; set; }
    /// <summary>0-100 ueber die Bytes dieses Laufs.</summary>
    public Double Percent { get; set; }
    /// <summary>1-basiert.</summary>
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
    /// <summary>Die Version aus manifest.txt.</summary>
    public String Version { get; set; }
  }

  /// <summary>
  /// Patcht den Client nach manifest.txt des ersten Spiegels, der antwortet (Zeilen "version v",
  /// "file sha256 groesse pfad", "del pfad"), und tauscht auf Wunsch den Launcher selbst aus.
  /// </summary>
  public sealed class Patcher {
    /// <summary>Datenordner im Installationsordner (launcher.log, migrate.log).</summary>
    public static String DataDirName { get; private set; } = ".telravan";

    /// <summary>".dallatro" nur, solange dieser alte Ordner existiert und ".telravan" nicht.</summary>
    public static void ResolveDataDir(String baseDir) {
      // For example, if only ".dallatro" exists, it is used; if both folders exist, or neither
      // does, ".telravan" is used.
      DataDirName = Directory.Exists(Path.Combine(baseDir, ".dallatro")) && !Directory.Exists(Path.Combine(baseDir, ".telravan"))
        ? ".dallatro" : ".telravan";
    }

    public static Version CurrentVersion { get { return typeof(Patcher).Assembly.GetName().Version; } }

    /// <summary>Loescht das exePath + ".old", das ein Self-Update hinterlassen hat.</summary>
    public static void CleanupOldLauncher(String exePath) {
      // Errors such as a still-locked file are ignored; the next start tries again.
      try { File.Delete(exePath + ".old"); } catch { }
    }

    /// <summary>
    /// One "file" line of the manifest: expected lowercase-insensitive SHA-256 hex, byte size and
    /// path relative to the install folder.
    /// </summary>
    private sealed class Entry { public String Sha, Path; public Int64 Size; }

    private readonly LauncherConfig _config;
    private readonly String _baseDir, _exePath;
    private readonly Boolean _allowSelfUpdate;
    private readonly IProgress<PatchProgress> _progress;
    /// <summary>
    /// Started once, before the first download, so the reported speed is bytes of this run divided
    /// by the run's elapsed time.
    /// </summary>
    private readonly Stopwatch _watch = new Stopwatch();

    public Action<String> Log { get; set; }

    public Patcher(LauncherConfig config, String baseDir, String exePath, Boolean allowSelfUpdate, IProgress<PatchProgress> progress) {
      _config = config; _baseDir = baseDir; _exePath = exePath; _allowSelfUpdate = allowSelfUpdate; _progress = progress;
    }

    public async Task<PatchResult> RunAsync(Boolean repair, CancellationToken ct) {
      var res = new PatchResult();
      using (var http = new HttpClient()) {
        http.DefaultRequestHeaders.UserAgent.ParseAdd(Brand.UserAgentName + "/" + CurrentVersion);
        String text = null, why = "keine Patch-URL";
        Uri mirror = null;
        // Mirrors are tried in order, and the first successful manifest ends the loop; why keeps
        // the error of the last failure, or "keine Patch-URL" when the list is empty.
        foreach (String m in _config.PatchMirrors) {
          try {
            mirror = new Uri(m.TrimEnd('/') + "/");
            using (var r = await http.GetAsync(new Uri(mirror, "manifest.txt"), ct).ConfigureAwait(false)) {
              r.EnsureSuccessStatusCode();
              text = Encoding.UTF8.GetString(await r.Content.ReadAsByteArrayAsync().ConfigureAwait(false));
            }
            break;
          } catch (Exception e) when (!ct.IsCancellationRequested) { why = m + ": " + e.GetBaseException().Message; }
        }
        if (text == null) {
          res.Outcome = PatchOutcome.Offline;
          res.Message = "kein Patch-Server erreichbar (" + why + ")";
          return res;
        }
        try {
          var files = new List<Entry>();
          var dels = new List<String>();
          // A leading UTF-8 BOM is stripped so the first keyword still matches; unknown or
          // malformed lines are skipped.
          foreach (String raw in text.TrimStart('\uFEFF').Split('\n')) {
            String line = raw.Trim();
            String[] p = line.Split(new[] { ' ' }, 4);
            // Splitting into at most four parts lets a file path contain spaces; Substring(8) and
            // Substring(4) drop "version " and "del ". A non-numeric size makes Int64.Parse throw,
            // which ends the run as Failed.
            if (p[0] == "version" && p.Length > 1) res.Version = line.Substring(8).Trim();
            else if (p[0] == "file" && p.Length == 4) files.Add(new Entry { Sha = p[1], Size = Int64.Parse(p[2]), Path = p[3] });
            else if (p[0] == "del" && p.Length > 1) dels.Add(line.Substring(4).Trim());
          }
          _watch.Start();
          Entry self = files.FirstOrDefault(f => String.Equals(f.Path, Brand.InstalledExeName, StringComparison.OrdinalIgnoreCase));
          // The launcher's own entry never takes part in the normal check; Remove(null) does
          // nothing when the manifest has no such entry.
          files.Remove(self);
          if (self != null && _allowSelfUpdate && !HashIs(_exePath, self.Sha)) {
            // The running file is renamed rather than overwritten, so the new build is complete on
            // disk before the swap; CleanupOldLauncher removes ".old" on a later start.
            String nw = _exePath + ".new", old = _exePath + ".old";
            await Fetch(http, mirror, self, nw, 1, 1, self.Size, 0, ct).ConfigureAwait(false);
            File.Delete(old);
            File.Move(_exePath, old);
            File.Move(nw, _exePath);
            Say("Launcher ersetzt durch Version " + res.Version);
            res.Outcome = PatchOutcome.RestartForLauncherUpdate;
            res.Message = res.Version;
            return res;
          }
          var todo = new List<Entry>();
          for (int i = 0; i < files.Count; i++) {
            Entry f = files[i];
            Report(PatchPhase.Checking, 0, i + 1, files.Count, f.Path);
            var fi = new FileInfo(Local(f.Path));
            // && binds tighter than ||, so the hash is computed only in repair mode, and only for
            // files that exist with the right size.
            if (!fi.Exists || fi.Length != f.Size || repair && !HashIs(fi.FullName, f.Sha)) todo.Add(f);
          }
          // The sum of all pending sizes is the base for Percent; BytesDownloaded passed as done
          // keeps it rising across files.
          Int64 total = todo.Sum(f => f.Size);
          for (int i = 0; i < todo.Count; i++) {
            Entry f = todo[i];
            String target = Local(f.Path), tmp = target + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            await Fetch(http, mirror, f, tmp, i + 1, todo.Count, total, res.BytesDownloaded, ct).ConfigureAwait(false);
            // The target is replaced only after Fetch has verified the ".part" file, so a failed
            // download never leaves a half-written target.
            File.Delete(target);
            File.Move(tmp, target);
            res.Downloaded++;
            res.BytesDownloaded += f.Size;
            Say("geladen: " + f.Path + " (" + f.Size + " Bytes)");
          }
          foreach (String d in dels) {
            String p = Local(d);
            // Missing paths are skipped and not counted; directories are deleted with their
            // contents.
            if (File.Exists(p)) File.Delete(p);
            else if (Directory.Exists(p)) Directory.Delete(p, true);
            else continue;
            res.Deleted++;
            Say("geloescht: " + d);
          }
          // NoChange only when nothing was downloaded or deleted.
          res.Outcome = res.Downloaded + res.Deleted == 0 ? PatchOutcome.NoChange : PatchOutcome.Updated;
          res.Message = "Version " + res.Version;
        } catch (Exception e) when (!ct.IsCancellationRequested) {
          res.Outcome = PatchOutcome.Failed;
          res.Message = e.GetBaseException().Message;
        }
        return res;
      }
    }

    /// <summary>Laedt f nach tmp und prueft Groesse und SHA-256; bei Abweichung wird tmp geloescht und geworfen.</summary>
    private async Task Fetch(HttpClient http, Uri mirror, Entry f, String tmp, Int32 index, Int32 count, Int64 total, Int64 done, CancellationToken ct) {
      // Streams the body with ResponseHeadersRead and hashes each block as it is written, so the
      // file is read only once.
      Int64 got = 0;
      String hash;
      using (var r = await http.GetAsync(new Uri(mirror, f.Path), HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false)) {
        r.EnsureSuccessStatusCode();
        using (var sha = SHA256.Create())
        using (var src = await r.Content.ReadAsStreamAsync().ConfigureAwait(false))
        using (var dst = File.Create(tmp)) {
          var buf = new Byte[81920];
          Int32 n;
          while ((n = await src.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0) {
            await dst.WriteAsync(buf, 0, n, ct).ConfigureAwait(false);
            sha.TransformBlock(buf, 0, n, null, 0);
            got += n;
            // For example, total 1000, done 400 and got 100 gives 50%; with total 0, it reports
            // 100.
            Report(PatchPhase.Downloading, total > 0 ? 100.0 * (done + got) / total : 100, index, count, f.Path,
              (done + got) / Math.Max(_watch.Elapsed.TotalSeconds, 0.001));
          }
          sha.TransformFinalBlock(buf, 0, 0);
          hash = Hex(sha.Hash);
        }
      }
      // Either a size or a hash mismatch deletes the temporary file; the exception ends RunAsync
      // as Failed.
      if (got != f.Size || !String.Equals(hash, f.Sha, StringComparison.OrdinalIgnoreCase)) {
        File.Delete(tmp);
        throw new InvalidDataException(f.Path + ": Pruefsumme oder Groesse stimmt nicht (" + got + " Bytes, " + hash + ")");
      }
    }

    /// <summary>
    /// Converts the manifest's '/' separators to the platform separator below the install folder.
    /// </summary>
    private String Local(String rel) { return Path.Combine(_baseDir, rel.Replace('/', Path.DirectorySeparatorChar)); }

    private static Boolean HashIs(String path, String sha) {
      if (!File.Exists(path)) return false;
      using (var s = File.OpenRead(path)) using (var h = SHA256.Create())
        return String.Equals(Hex(h.ComputeHash(s)), sha, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lowercase hex without dashes; comparisons with manifest hashes ignore case anyway.
    /// </summary>
    private static String Hex(Byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }

    private void Report(PatchPhase phase, Double pct, Int32 index, Int32 count, String name, Double bps = 0) {
      _progress?.Report(new PatchProgress { Phase = phase, Percent = pct, Index = index, Count = count, FileName = name, BytesPerSecond = bps });
    }

    private void Say(String s) { Log?.Invoke(s); }
  }
}

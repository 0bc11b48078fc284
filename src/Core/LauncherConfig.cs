using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SydeRel.Core {
  /// <summary>
  /// Einstellungen aus launcher.ini im Installationsordner: Key=Value je Zeile, Schluessel ohne
  /// Gross-/Kleinschreibung, Zeilen mit ; oder # am Anfang sind Kommentare. Fehlt die Datei,
  /// gelten die Vorgaben aus Brand.
  /// </summary>
  public sealed class LauncherConfig {
    public const String FileName = "launcher.ini";

    /// <summary>Patch-Spiegel in Reihenfolge; leer, wenn PatchUrl leer angegeben ist.</summary>
    public List<String> PatchMirrors { get; } = new List<String>();
    public String ClientExe { get; set; } = Brand.DefaultClientExe;
    public String Language { get; set; } = "";
    public String GuardTicketUrl { get; set; } = Brand.DefaultGuardTicketUrl;
    public String ServerHost { get; set; } = Brand.DefaultServerHost;
    public Int32 ServerPort { get; set; } = Brand.DefaultServerPort;
    public String CrashUploadUrl { get; set; } = Brand.DefaultCrashUploadUrl;

    public static LauncherConfig Load(String baseDir) {
      var values = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
      String path = Path.Combine(baseDir, FileName);
      if (File.Exists(path)) {
        foreach (String raw in File.ReadAllLines(path)) {
          String line = raw.Trim();
          int eq = line.IndexOf('=');
          if (line.Length == 0 || line[0] == ';' || line[0] == '#' || eq <= 0) continue;
          values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
        }
      }
      var c = new LauncherConfig();
      // Key absent: the built-in mirror list. Key present but empty: no mirror at all.
      if (values.TryGetValue("PatchUrl", out var urls))
        c.PatchMirrors.AddRange(urls.Split(';').Select(u => u.Trim()).Where(u => u.Length > 0));
      else {
        c.PatchMirrors.Add(Brand.DefaultPatchUrl);
        c.PatchMirrors.AddRange(Brand.DefaultFallbackPatchUrls);
      }
      if (values.TryGetValue("ClientExe", out var v) && v.Length > 0) c.ClientExe = v;
      if (values.TryGetValue("Language", out v)) c.Language = v;
      if (values.TryGetValue("GuardTicketUrl", out v)) c.GuardTicketUrl = v;
      if (values.TryGetValue("ServerHost", out v) && v.Length > 0) c.ServerHost = v;
      if (values.TryGetValue("ServerPort", out v) && Int32.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var port))
        c.ServerPort = port;
      if (values.TryGetValue("CrashUploadUrl", out v)) c.CrashUploadUrl = v;
      return c;
    }
  }
}

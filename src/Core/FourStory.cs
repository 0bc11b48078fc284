using System;
using System.IO;

namespace SydeRel.Core {
  /// <summary>
  /// 4Story-eigene Schritte rund um den Client: verbotene Schutzsoftware entfernen und den Start
  /// vorbereiten.
  /// </summary>
  public static class FourStory {
    /// <summary>
    /// Loescht die Ordner aus Brand.ForbiddenDirs direkt im Stamm (mit Inhalt) und die Dateien aus
    /// Brand.ForbiddenFiles im Stamm. Fehler werden protokolliert, nicht geworfen.
    /// </summary>
    public static void CleanupForbidden(String baseDir, Action<String> log) {
      foreach (String d in Brand.ForbiddenDirs) {
        String p = Path.Combine(baseDir, d);
        try {
          if (Directory.Exists(p)) { Directory.Delete(p, true); log("verbotener Ordner geloescht: " + d); }
        } catch (Exception e) { log("verbotener Ordner " + d + " nicht geloescht: " + e.Message); }
      }
      foreach (String f in Brand.ForbiddenFiles) {
        String p = Path.Combine(baseDir, f);
        try {
          if (File.Exists(p)) {
            File.SetAttributes(p, FileAttributes.Normal);
            File.Delete(p);
            log("verbotene Datei geloescht: " + f);
          }
        } catch (Exception e) { log("verbotene Datei " + f + " nicht geloescht: " + e.Message); }
      }
    }

    /// <summary>Bereitet einen Client-Start vor: Kompatibilitaetsmodus fuer die Client-Exe.</summary>
    public static void PrepareStart(String baseDir, String clientExePath, Action<String> log) {
      String value = CompatFlags.Ensure(clientExePath, out Boolean changed);
      if (changed) log("Kompatibilitaetsmodus gesetzt: " + CompatFlags.ValueName(clientExePath) + " = " + value);
    }
  }
}

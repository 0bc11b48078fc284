using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace SydeRel.Core {
  /// <summary>
  /// Pflegt den Kompatibilitaetseintrag (AppCompatFlags\Layers, HKCU) fuer eine Exe.
  /// </summary>
  public static class CompatFlags {
    public const String LayersKey = "Software\\Microsoft\\Windows NT\\CurrentVersion\\AppCompatFlags\\Layers";
    public const String Win7Layer = "WIN7RTM";

    /// <summary>
    /// Test-Hook VELTEDOR_TEST_COMPAT_KEY: Tests schreiben in einen Testschluessel statt in
    /// den Produktpfad.
    /// </summary>
    public static String KeyPath {
      get {
        // A non-empty variable redirects every Read, Ensure and Remove to that key under HKCU.
        String o = Environment.GetEnvironmentVariable("VELTEDOR_TEST_COMPAT_KEY");
        return String.IsNullOrWhiteSpace(o) ? LayersKey : o.Trim();
      }
    }

    /// <summary>
    /// Setzt den OS-Modus in einen bestehenden Wert: Marker (~ $ #) zuerst, "~" immer vorn,
    /// dann der Modus, dann die uebrigen Token. Andere OS-Modi werden ersetzt. Ist der Wert
    /// schon passend, kommt er unveraendert zurueck.
    /// </summary>
    public static String Merge(String existing, String mode = Win7Layer) {
      // A null value is treated as empty, which yields "~ WIN7RTM".
      var tokens = (existing ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList();
      bool hadTarget = tokens.Any(t => String.Equals(t, mode, StringComparison.OrdinalIgnoreCase));
      bool hadOtherMode = tokens.Any(t => !String.Equals(t, mode, StringComparison.OrdinalIgnoreCase)
                                          && OsModes.Contains(t, StringComparer.OrdinalIgnoreCase));
      // This returns the original string unchanged, including its spacing, so Ensure's ordinal
      // comparison sees no change and writes nothing. Other tokens are not reordered on this path.
      if (hadTarget && !hadOtherMode && tokens.Count > 0 && tokens[0] == "~") return existing; // exakt gleich
      var markers = tokens.Where(IsMarker).Distinct().ToList();
      // "~" moves to the front, and the other markers keep their first-seen order. Example: "$ ~
      // HIGHDPIAWARE WINXP" becomes "~ $ WIN7RTM HIGHDPIAWARE".
      if (!markers.Contains("~")) markers.Insert(0, "~"); else { markers.Remove("~"); markers.Insert(0, "~"); }
      // Every OS mode is dropped, including the target in any casing, and the target is then
      // inserted exactly once.
      var others = tokens.Where(t => !IsMarker(t) && !OsModes.Contains(t, StringComparer.OrdinalIgnoreCase))
                         .Distinct(StringComparer.OrdinalIgnoreCase)
                         .ToList();
      others.Insert(0, mode);
      return String.Join(" ", markers.Concat(others));
    }

    private static Boolean IsMarker(String t) { return t.Length == 1 && (t == "~" || t == "$" || t == "#"); }

    /// <summary>Wert-Name: voller kanonischer Pfad.</summary>
    public static String ValueName(String exePath) { return Path.GetFullPath(exePath); }

    public static String Read(String exePath) {
      using (var k = Registry.CurrentUser.OpenSubKey(KeyPath, false)) {
        return k != null ? k.GetValue(ValueName(exePath)) as String : null;
      }
    }

    /// <summary>
    /// Stellt sicher, dass der Schluessel den OS-Modus hat; andere Modi werden ersetzt.
    /// Gibt den finalen Wert zurueck, changed sagt ob geschrieben wurde.
    /// </summary>
    public static String Ensure(String exePath, out Boolean changed) {
      String vn = ValueName(exePath);
      // CreateSubKey creates a missing key. The value itself is written only when Merge changed
      // it.
      using (var k = Registry.CurrentUser.CreateSubKey(KeyPath, true)) {
        var cur = k.GetValue(vn) as String;
        var final = Merge(cur, Win7Layer);
        changed = !String.Equals(cur, final, StringComparison.Ordinal);
        if (changed) k.SetValue(vn, final, RegistryValueKind.String);
        return final;
      }
    }

    /// <summary>Entfernt WIN7RTM und die Marker; bleibt nichts uebrig, wird der Wert geloescht, sonst mit "~" neu geschrieben.</summary>
    public static void Remove(String exePath) {
      String vn = ValueName(exePath);
      using (var k = Registry.CurrentUser.OpenSubKey(KeyPath, true)) {
        var cur = k?.GetValue(vn) as String;
        if (cur == null) return;
        // Only WIN7RTM is removed. Any other OS mode present stays.
        var kept = cur.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                      .Where(t => !IsMarker(t) && !String.Equals(t, Win7Layer, StringComparison.OrdinalIgnoreCase))
                      .ToList();
        // The remaining tokens are written back with a leading "~". Marker spacing and order from
        // before are not kept.
        if (kept.Count == 0) k.DeleteValue(vn, false); else k.SetValue(vn, "~ " + String.Join(" ", kept), RegistryValueKind.String);
      }
    }

    // Windows-Modustoken (Application Compatibility, Layer names).
    private static readonly String[] OsModes = {
      "WIN95", "WIN98", "NT4SP5", "WIN2000", "WINXP", "WINXPSP2", "WINXPSP3", "WINSRV03SP1",
      "WINSRV08SP1", "VISTARTM", "VISTASP1", "VISTASP2", "WIN7RTM", "WIN8RTM", "WIN81RTM"
    };
  }
}

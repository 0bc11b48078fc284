using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace SydeRel.Core {
  /// <summary>Startort: eigener Ordner, Temp-Ordner (Start aus dem ZIP) oder ein fremder Sammelordner.</summary>
  public enum StartPlace { Installed, Temp, Loose }

  /// <summary>
  /// Startort, Umzug in den eigenen Ordner, Deinstallation und Verknuepfungen. Die .lnk-Dateien
  /// schreibt und liest die Klasse selbst im Shell-Link-Binaerformat (MS-SHLLINK), ohne COM.
  /// </summary>
  public static class Installer {
    public static String DesktopDir { get { return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); } }

    static String ProgramsDir { get { return Environment.GetFolderPath(Environment.SpecialFolder.Programs); } }

    // Desktop and start menu; a folder the system does not know (empty, as the start menu under
    // Mono) is skipped.
    static IEnumerable<String> LinkDirs { get { return new[] { DesktopDir, ProgramsDir }.Where(d => d.Length > 0); } }

    static Boolean Inside(String path, String dir) {
      String p = Path.GetFullPath(path).TrimEnd('\\', '/'), d = Path.GetFullPath(dir).TrimEnd('\\', '/');
      return p.Equals(d, StringComparison.OrdinalIgnoreCase) ||
             p.StartsWith(d + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    public static StartPlace Classify(String baseDir, String exePath, String clientExe) {
      if (Inside(baseDir, Path.GetTempPath())) return StartPlace.Temp;
      String name = Path.GetFileName(Path.GetFullPath(baseDir).TrimEnd('\\', '/'));
      Boolean own = Brand.LegacyFolderNames.Concat(new[] { Brand.FolderName })
                         .Any(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
      return own || File.Exists(Path.Combine(baseDir, clientExe)) || Directory.Exists(Path.Combine(baseDir, Patcher.DataDirName))
        ? StartPlace.Installed : StartPlace.Loose;
    }

    /// <summary>Kopiert die Exe nach &lt;Exe-Ordner&gt;/telraVan/telraVan.exe und gibt diesen Pfad zurueck.</summary>
    public static String Relocate(String exePath, out String sourceExe) {
      String dir = Path.Combine(Path.GetDirectoryName(exePath), Brand.FolderName);
      Directory.CreateDirectory(dir);
      String target = Path.Combine(dir, Brand.InstalledExeName);
      File.Copy(exePath, target, true);
      sourceExe = exePath;
      return target;
    }

    public static void DeleteAfterExit(String path) {
      Later("del /f /q \"" + path + "\"", () => File.Delete(path));
    }

    // A hidden cmd.exe waits about two seconds (ping on loopback) so the launcher can exit, then
    // runs cmd. Where no cmd.exe starts (Mono), now runs at once.
    static void Later(String cmd, Action now) {
      try {
        Process.Start(new ProcessStartInfo("cmd.exe", "/c ping -n 3 127.0.0.1 >nul & " + cmd) {
          UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetTempPath() });
      } catch (Win32Exception) { now(); }
    }

    /// <summary>Entfernt Verknuepfungen, den Kompatibilitaetseintrag des Clients und den ganzen Ordner.</summary>
    public static void Uninstall(String baseDir, String exePath, String clientExe) {
      foreach (String d in LinkDirs) {
        String l = Path.Combine(d, Brand.ShortcutName);
        if (File.Exists(l)) File.Delete(l);
      }
      CompatFlags.Remove(Path.Combine(baseDir, clientExe));
      String dir = Path.GetFullPath(baseDir);
      Later("rd /s /q \"" + dir + "\"", () => Directory.Delete(dir, true));
    }

    /// <summary>Legt die Startmenue- und, wenn gewuenscht, die Desktop-Verknuepfung an.</summary>
    public static void MarkInstalled(String baseDir, String exePath, Boolean desktop) {
      foreach (String d in new[] { ProgramsDir, desktop ? DesktopDir : "" }.Where(d => d.Length > 0)) {
        Directory.CreateDirectory(d);
        WriteLink(Path.Combine(d, Brand.ShortcutName), exePath, baseDir);
      }
    }

    /// <summary>
    /// Ersetzt alte Verknuepfungen (Brand.LegacyShortcutNames), deren Ziel in einem der Ordner
    /// liegt, durch telraVan.lnk auf newExe im selben Ordner.
    /// </summary>
    public static void ReplaceLegacyShortcuts(IEnumerable<String> dirs, String newExe, String newDir, Action<String> log) {
      foreach (String d in LinkDirs)
        foreach (String n in Brand.LegacyShortcutNames) {
          String l = Path.Combine(d, n), nl = Path.Combine(d, Brand.ShortcutName);
          try {
            String t = File.Exists(l) ? ReadLinkTarget(l) : null;
            if (t == null || !dirs.Any(x => Inside(t, x))) continue;
            File.Delete(l);
            WriteLink(nl, newExe, newDir);
            log("Verknuepfung ersetzt: " + l + " -> " + nl);
          } catch (Exception ex) { log("Verknuepfung nicht ersetzt: " + l + " (" + ex.Message + ")"); }
        }
    }

    public static void MigrateLegacyShortcuts(String baseDir, String exePath, Action<String> log) {
      ReplaceLegacyShortcuts(new[] { baseDir }, exePath, baseDir, log);
    }

    /// <summary>
    /// Schreibt eine .lnk-Datei: Kopf, LinkInfo (VolumeID + LocalBasePath) und die Zeichenketten
    /// Beschreibung (Brand.ShortcutDescription) und Arbeitsordner.
    /// </summary>
    public static void WriteLink(String lnk, String target, String workDir) {
      byte[] p = Encoding.Default.GetBytes(target + "\0");
      using (var w = new BinaryWriter(File.Create(lnk))) {
        w.Write(0x4C);
        w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
        w.Write(0x96);              // HasLinkInfo | HasName | HasWorkingDir | IsUnicode
        w.Write(new byte[36]);      // Attribute, drei Zeiten, Groesse, Icon
        w.Write(1);                 // SW_SHOWNORMAL
        w.Write(new byte[12]);      // Hotkey, reserviert
        // LinkInfo: 0x1C header, VolumeID (0x11) at 0x1C, path at 0x2D, then an empty suffix.
        w.Write(0x2E + p.Length); w.Write(0x1C); w.Write(1);
        w.Write(0x1C); w.Write(0x2D); w.Write(0); w.Write(0x2D + p.Length);
        w.Write(0x11); w.Write(3); w.Write(0); w.Write(0x10); w.Write((byte)0); // DRIVE_FIXED, leeres Label
        w.Write(p); w.Write((byte)0);
        foreach (String s in new[] { Brand.ShortcutDescription, workDir }) {
          w.Write((Int16)s.Length);
          w.Write(Encoding.Unicode.GetBytes(s));
        }
        w.Write(0);                 // TerminalBlock
      }
    }

    /// <summary>Zielpfad (LocalBasePath) einer .lnk-Datei; null ohne lokalen Pfad.</summary>
    public static String ReadLinkTarget(String lnk) {
      byte[] b = File.ReadAllBytes(lnk);
      Int32 flags = BitConverter.ToInt32(b, 0x14), i = 0x4C;
      if ((flags & 1) != 0) i += 2 + BitConverter.ToUInt16(b, i); // LinkTargetIDList
      if ((flags & 2) == 0 || (BitConverter.ToInt32(b, i + 8) & 1) == 0) return null;
      Int32 s = i + BitConverter.ToInt32(b, i + 16);
      return Encoding.Default.GetString(b, s, Array.IndexOf(b, (byte)0, s) - s);
    }
  }
}

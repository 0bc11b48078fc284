// PLACEHOLDER (issue 4) - replaced by the real Installer
using System;
using System.Collections.Generic;

namespace SydeRel.Core {
  public enum StartPlace { Installed, Temp, Loose }

  public static class Installer {
    public static String DesktopDir { get { return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); } }
    public static StartPlace Classify(String baseDir, String exePath, String clientExe) { return StartPlace.Installed; }
    public static String Relocate(String exePath, out String sourceExe) { throw new NotImplementedException(); }
    public static void DeleteAfterExit(String path) { }
    public static void Uninstall(String baseDir, String exePath, String clientExe) { }
    public static void MarkInstalled(String baseDir, String exePath, Boolean desktop) { }
    public static void ReplaceLegacyShortcuts(IEnumerable<String> dirs, String newExe, String newDir, Action<String> log) { }
    public static void MigrateLegacyShortcuts(String baseDir, String exePath, Action<String> log) { }
  }
}

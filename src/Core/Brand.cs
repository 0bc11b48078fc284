/*
 * Holds the launcher's fixed identity as constants and static read-only fields: display names,
 * file, folder and shortcut names, default server and web endpoints, names for the single-instance
 * mutex and the start event, and older names used to recognise earlier installs. Is4Story decides
 * the start paths. The launch-token and game-locale switches are its negation, while the
 * guard-ticket switches follow GuardTicketTransport. The same flag decides whether the forbidden
 * folder and file lists are filled, and IsForbidden checks install-relative paths against them.
 */
using System;
using System.Linq;

namespace SydeRel.Core {
  /// <summary>
  /// Feste Identitaet des Launchers: Namen, Adressen und Kennungen.
  /// </summary>
  public static class Brand {
    // ------------------------------------------------------------------ Identitaet

    public const String ProductName      = "telraVan";
    public const String LauncherTitle    = "telraVan Launcher";
    /// <summary>Sichtbare Versionszeile.</summary>
    public const String VersionLabel     = "telraVan Launcher";
    public const String InstalledExeName = "telraVan.exe";
    public const String FolderName       = "telraVan";
    public const String ShortcutName     = "telraVan.lnk";
    public const String ShortcutDescription = "telraVan";
    public const String DefaultClientExe = "TClient.exe";
    public const String DefaultPatchUrl  = "https://telravan.com/patch-4story/";
    public const String DefaultNewsUrl   = "https://telravan.com/patch-4story/news.json";

    public const String DefaultWebsiteUrl  = "https://veltedor.com/4story";
    public const String DefaultRegisterUrl = "https://veltedor.com/4story#account";

    public const String SingleInstanceName = "Veltedor-4Story.SingleInstance";   // benanntes Mutex: zweiter Start findet ERROR_ALREADY_EXISTS
    /// <summary>
    /// AutoStart.EventName is bound to this constant, so the listener and the signaller always open
    /// the same named event.
    /// </summary>
    public const String AutoStartEventName = "Veltedor-4Story.AutoStart";        // Signal an den wartenden Launcher
    public const String UserAgentName      = "telraVan";
    public const String DefaultServerHost  = "203.0.113.10";
    public const Int32  DefaultServerPort  = 4816;

    public const String DefaultGuardTicketUrl = "";
    /// <summary>Eigener Absturzbericht-Upload.</summary>
    public const String DefaultCrashUploadUrl = "https://telravan.com/api/crash";

    /// <summary>
    /// Static fields are initialised in textual order, so this field must stay above ForbiddenDirs
    /// and ForbiddenFiles. If it were moved below them, it would still be false when their
    /// initialisers run, and both lists would come out empty.
    /// </summary>
    public static readonly Boolean Is4Story = true;

    // ------------------------------------------------------------------ verfuegbare Startwege

    public static Boolean UsesLaunchToken { get { return !Is4Story; } }

    /// <summary>
    /// Both guard properties read GuardTicketTransport on every call, so they see its initialised
    /// value even though the field is declared further down.
    /// </summary>
    public static Boolean UsesGuardTicket { get { return GuardTicketTransport != GuardTransport.None; } }

    public static Boolean UsesGuardTicketUrl { get { return GuardTicketTransport == GuardTransport.Website; } }

    public static Boolean WritesGameLocale { get { return !Is4Story; } }

    // ------------------------------------------------------------------ Erkennung alter Installationen

    public static readonly String[] LegacyExeNames      = new[] { "Veltedor-4Story.exe" };
    /// <summary>
    /// Each of these arrays holds one earlier name next to the current one, so an install made
    /// under an older exe, folder or shortcut name can still be found.
    /// </summary>
    public static readonly String[] LegacyFolderNames   = new[] { "Veltedor-4Story" };
    public static readonly String[] LegacyShortcutNames = new[] { "Veltedor 4Story.lnk" };
    public static readonly String[] DefaultFallbackPatchUrls = new[] { "https://veltedor.com/patch-4story/" };

    public static readonly String[] NewsFallbackUrls = new[] { "https://veltedor.com/patch-4story/news.json" };

    public static readonly GuardTransport GuardTicketTransport = GuardTransport.LoginServer;

    /// <summary>Ordner und Dateien, die nicht in die Installation gehoeren.</summary>
    public static readonly String[] ForbiddenDirs  = Is4Story ? new[] { "HShield", "GameGuard", "XignCode", "XIGNCODE" } : Array.Empty<String>();
    public static readonly String[] ForbiddenFiles = Is4Story ? new[] { "EhSvc.dll", "HSUpdate.exe", "HSUpdate.env", "HShield.dat",
                        "AhnUpCtl.dll", "AhnUpGS.dll",
                        "GameGuard.des", "GameMon.des", "GameMon64.des", "npgg.erl", "npggNT.des",
                        "npggNT64.des", "npgmup.des", "npsc.des", "npkcmsvc.exe",
                        "GameGuard.ver", "ggerror.des", "ggscan.des" } : Array.Empty<String>();

    /// <summary>true, wenn der relative Pfad ein verbotener Ordner (erste Ebene) oder eine verbotene Datei im Stamm ist.</summary>
    public static Boolean IsForbidden(String relPath) {
      // Null or empty paths are never forbidden. When both lists are empty, no path is forbidden
      // at all.
      if (String.IsNullOrEmpty(relPath) || (ForbiddenDirs.Length == 0 && ForbiddenFiles.Length == 0)) return false;
      // Backslashes become slashes and leading slashes are dropped, so "\sub\a.dll" becomes
      // "sub/a.dll" and the slash index can never be 0.
      String p = relPath.Replace('\\', '/').TrimStart('/');
      int slash = p.IndexOf('/');
      // Only the segment before the first slash is compared, so anything inside a forbidden
      // top-level folder matches at any depth.
      if (slash > 0 && ForbiddenDirs.Any(d => String.Equals(p.Substring(0, slash), d, StringComparison.OrdinalIgnoreCase)))
        return true;
      // File names count only at the root. A listed name matches on its own, but "sub/" plus that
      // name does not, because the slash index is positive and "sub" is not a forbidden folder.
      return slash < 0 && ForbiddenFiles.Any(f => String.Equals(p, f, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Kurzname der eigenen Assembly (Pack-URI-Host).</summary>
    public static String AssemblyShortName { get { return typeof(Brand).Assembly.GetName().Name; } }

    /// <summary>pack://application:,,,/Assembly;component/ + rel, z.B. PackUri("Common/Images/back.jpg").</summary>
    public static String PackUri(String path) {
      // Leading slashes on the argument are trimmed, so the result never has a doubled slash after
      // "component/".
      return "pack://application:,,,/" + AssemblyShortName + ";component/" + path.TrimStart('/');
    }
  }
}

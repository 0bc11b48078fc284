/*
 * Parses the command line into a LaunchOptions object plus local flags, loads the config from the
 * resolved base directory, and then sends the run down one path. Test modes and the settings,
 * sound, compat and uninstall commands each run once and return an exit code. Outside CLI mode, a
 * launcher started from a temp or loose folder is refused or moved and restarted, and a
 * data-directory migration may hand over to a new process. --patch-only patches without a window
 * and writes to the console, and any other start opens the WPF window after a named mutex check.
 * Every path writes through Log, which lazily opens one shared log file and guards it with a lock.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SydeRel.Core;

namespace SydeRel
{
    public static class Program
    {
        /// <summary>
        /// Stays null until the first Log call opens it, then stays open for the rest of the
        /// process. Every access goes through _logLock.
        /// </summary>
        private static StreamWriter _log;
        private static readonly object _logLock = new object();

        [DllImport("shell32.dll", SetLastError = false)]
        private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

        /// <summary>
        /// Every call in this class passes -1, which attaches to the parent process's console. The
        /// result is ignored, so with no parent console the Console output is simply not visible.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int pid);

        /// <summary>
        /// Only --after-update calls this, while the arguments are being parsed. Any exception from
        /// the shell call is swallowed so the start never fails because of it.
        /// </summary>
        private static void RefreshShellIcons()
        {
            try { SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero); } catch { }
        }

        /// <summary>
        /// WPF windows created later (RunWindow, ShowTempNotice, ShowRelocateError) need the main
        /// thread to be single-threaded apartment.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            var opt = new LaunchOptions { ExePath = System.Reflection.Assembly.GetExecutingAssembly().Location };

            // The finish step is recognised only as the first argument. It gets the remaining
            // arguments and returns before parsing, config loading or any other step.
            if (args.Length > 0 && args[0].Equals(RenametelraVan.FinishArg, StringComparison.OrdinalIgnoreCase))
                return RenametelraVan.Finish(args.Skip(1).ToArray(), opt.ExePath);

            bool migrated = false;
            var sb = new StringBuilder();
            string[] writeSettings = null, writeSound = null;
            string gameLanguage = null;
            bool readSound = false, applyCompat = false, uninst = false, yes = false;
            string[] guardTicketTest = null; // --guard-ticket-test
            string[] crashUploadTest = null; // --crash-upload-test [timeout-sek.] (nur 4Story)
            // Cases that end in continue consume their argument, so it is not forwarded.
            // --patch-only, --repair, --no-self-update, --autostart and any unknown argument fall
            // through to the append below, so they are kept in RawArgs. For example, "--dir C:\G
            // --repair foo" gives the RawArgs text --dir "C:\G" --repair foo.
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i].ToLowerInvariant())
                {
                    case "--patch-only": opt.PatchOnly = true; break;
                    case "--repair": opt.Repair = true; break;
                    case "--after-update": opt.AfterUpdate = true; RefreshShellIcons(); continue;
                    case "--no-self-update": opt.NoSelfUpdate = true; break;
                    // ExplicitDir is set even when no value follows. BaseDir then stays null and
                    // later falls back to the application directory, but the run still counts as
                    // CLI mode.
                    case "--dir":
                        opt.ExplicitDir = true;
                        if (i + 1 < args.Length) opt.BaseDir = args[++i];
                        sb.Append("--dir \"").Append(opt.BaseDir).Append("\" ");
                        continue;
                    case "--screenshot":
                        // A relative path is resolved against the current working directory.
                        if (i + 1 < args.Length) opt.ScreenshotPath = Path.GetFullPath(args[++i]);
                        continue;
                    case "--screenshot-progress":
                        // The ++i inside the condition consumes the value even when it does not
                        // parse, and ScreenshotProgress then keeps its default. The invariant
                        // culture makes "0.5" parse on any locale.
                        if (i + 1 < args.Length && double.TryParse(args[++i],
                                NumberStyles.Float, CultureInfo.InvariantCulture, out var pg))
                            opt.ScreenshotProgress = pg;
                        continue;
                    case "--relocated-from":
                        if (i + 1 < args.Length) opt.RelocatedFrom = args[++i];
                        continue;
                    case "--desktop-shortcut":
                        opt.DesktopShortcut = true;
                        continue;
                    case "--autostart":
                        opt.AutoStart = true;
                        break;
                    case "--wait-pid":
                        // The value is only peeked here; the ++i below consumes it. A value that
                        // is not a number leaves WaitPid unchanged but is still forwarded in
                        // RawArgs.
                        if (i + 1 < args.Length && int.TryParse(args[i + 1], out var pid))
                            opt.WaitPid = pid;
                        if (i + 1 < args.Length)
                        {
                            sb.Append(args[i]).Append(' ').Append(args[++i]).Append(' ');
                            continue;
                        }
                        continue;
                    case "--uninstall":
                        uninst = true;
                        continue;
                    case RenametelraVan.MigratedArg:
                        migrated = true;
                        continue;
                    case "--delete-file":
                        // Deletion starts during parsing, before the config is loaded.
                        if (i + 1 < args.Length)
                            DeleteMigrateTemp(args[++i]);
                        continue;
                    case "--yes":
                        yes = true;
                        continue;
                    case "--launch-token-test":
                        // Needs two values: a decimal number and a hex string, read two characters
                        // per byte. An odd trailing character is dropped (Length / 2), and a pair
                        // that is not hex throws out of Main. Success writes the token to the
                        // console and to a temp file and returns 0; missing values return 1.
                        if (i + 2 < args.Length)
                        {
                            AttachConsole(-1);
                            var hex = args[i + 2];
                            var data = new byte[hex.Length / 2];
                            for (int k = 0; k < data.Length; k++)
                                data[k] = Convert.ToByte(hex.Substring(k * 2, 2), 16);
                            var tok = LaunchToken.Create(long.Parse(args[i + 1], CultureInfo.InvariantCulture), data);
                            Console.WriteLine(tok);
                            try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "veltedor_launch_token_test.txt"), tok); } catch { }
                            return 0;
                        }
                        return 1;
                    case "--guard-ticket-test":
                        // Only the LoginServer transport takes values (host and port). Every other
                        // transport gets an empty array, and the test itself runs after the config
                        // has loaded.
                        if (Brand.GuardTicketTransport == GuardTransport.LoginServer)
                        {
                            if (i + 2 < args.Length)
                            {
                                guardTicketTest = new[] { args[i + 1], args[i + 2] };
                                i += 2;
                            }
                            else
                            {
                                return 1; // Host + Port verlangt fuer den Logindienst-Typ
                            }
                        }
                        else
                        {
                            guardTicketTest = new string[0];
                        }
                        continue;
                    case "--crash-upload-test":
                        if (i + 1 < args.Length)
                        {
                            // The second value is optional and is taken only if it does not start
                            // with "--". An empty string marks it absent. For example,
                            // "--crash-upload-test X 30 --repair" gives {X, "30"} and advances i
                            // by 2, while "--crash-upload-test X --repair" gives {X, ""} and
                            // advances i by 1.
                            crashUploadTest = new[] { args[i + 1], i + 2 < args.Length && !args[i + 2].StartsWith("--") ? args[i + 2] : "" };
                        }
                        else
                        {
                            return 1;
                        }
                        i += crashUploadTest[1].Length > 0 ? 2 : 1;
                        continue;
                    case "--write-settings":
                        // The values are resolution as WxH, display mode, and a third value that
                        // is lowercased before use.
                        if (i + 3 < args.Length)
                            writeSettings = new[] { args[i + 1], args[i + 2], args[i + 3] };
                        // Three values are skipped here even when fewer follow, and in that case
                        // writeSettings stays null.
                        i += 3;
                        continue;
                    case "--write-sound":
                        if (i + 3 < args.Length)
                            writeSound = new[] { args[i + 1], args[i + 2], args[i + 3] };
                        // Like --write-settings, this skips three slots whether or not they exist.
                        // The values are music, second channel and mute.
                        i += 3;
                        continue;
                    case "--write-game-language":
                        if (i + 1 < args.Length) gameLanguage = args[++i];
                        continue;
                    case "--read-sound":
                        readSound = true;
                        continue;
                    case "--apply-compat":
                        applyCompat = true;
                        continue;
                }
                // Forwarded arguments are joined with single spaces. This text becomes RawArgs.
                sb.Append(args[i]).Append(' ');
            }
            opt.RawArgs = sb.ToString().Trim();

            // Normalised to a full path, because Classify, Relocate and every file operation below
            // build paths from it.
            opt.BaseDir = Path.GetFullPath(opt.BaseDir ?? AppDomain.CurrentDomain.BaseDirectory);
            // The config and data directory are loaded before any mode branch, so the test,
            // settings and patch modes all see them.
            opt.Config = LauncherConfig.Load(opt.BaseDir);
            Patcher.ResolveDataDir(opt.BaseDir);

            // Test modes return here, before the placement check, the migration and the
            // single-instance mutex.
            if (guardTicketTest != null)
                return RunGuardTicketTest(opt, guardTicketTest);

            if (crashUploadTest != null)
                return RunCrashUploadTest(opt, crashUploadTest);

            // --patch-only and --uninstall are not CLI flags, so those runs still pass through the
            // placement check and the migration below.
            bool cli = opt.ExplicitDir || opt.ScreenshotPath != null ||
                       writeSettings != null || writeSound != null || gameLanguage != null || readSound || applyCompat;
            if (!cli)
            {
                bool headless = opt.PatchOnly || uninst;
                // Classify also receives the client exe name from the config.
                var place = Installer.Classify(opt.BaseDir, opt.ExePath, opt.Config.ClientExe);
                if (place == StartPlace.Temp)
                    return RefuseTemp(opt, headless);
                if (place == StartPlace.Loose)
                    return RelocateAndRestart(opt, args, headless);

                // Verzeichnis umstellen (nur voll installiert, sonst kommt der Erstlaeufer gleich NACH dem Download)
                if (RenametelraVan.Applies)
                {
                    // The data directory is migrated on every non-CLI start where
                    // RenametelraVan.Applies is true, before deciding whether a full migration
                    // with a restart is needed.
                    RenametelraVan.MigrateDataDir(opt.BaseDir, s => Log(opt.BaseDir, s));
                    // GUI starts always count. Patch-only runs count only with
                    // VELTEDOR_TEST_MIGRATE=1, and uninstall never does.
                    bool firstRun = !headless || (opt.PatchOnly && Environment.GetEnvironmentVariable("VELTEDOR_TEST_MIGRATE") == "1");
                    // --migrated stops a migrated launcher from starting the migration a
                    // second time.
                    if (!migrated && firstRun && RenametelraVan.Needed(opt.BaseDir, opt.ExePath) &&
                        RenametelraVan.Start(opt.BaseDir, opt.ExePath, args, s => Log(opt.BaseDir, s)))
                        return 0; // der neue Launcher patcht jetzt aus dem umbenannten Ordner
                }
            }

            // Aufraeum-Lauf nach einem Self-Update (entfernt das alte .old.exe)
            Patcher.CleanupOldLauncher(opt.ExePath);
            // The second argument is true only for a plain start. It is false for screenshot,
            // settings, sound, language, patch-only and uninstall runs.
            GameSettings.LanguageFromLocale(opt,
                opt.ScreenshotPath == null && writeSettings == null && writeSound == null && gameLanguage == null &&
                !readSound && !opt.PatchOnly && !uninst);

            // Uninstall writes to the parent console and does nothing unless --yes was also given.
            // An exception from Installer.Uninstall is reported with exit code 1.
            if (uninst)
            {
                AttachConsole(-1);
                if (!yes)
                {
                    Console.WriteLine("--uninstall braucht zusaetzlich --yes (loescht den kompletten Ordner " + opt.BaseDir + ")");
                    return 1;
                }
                try
                {
                    Installer.Uninstall(opt.BaseDir, opt.ExePath, opt.Config.ClientExe);
                    Console.WriteLine("Deinstallation gestartet: " + opt.BaseDir);
                    return 0;
                }
                catch (Exception ex) { Console.WriteLine("FEHLER: " + ex.Message); return 1; }
            }

            // This is only accepted when Brand.Is4Story is set. Otherwise it logs the refusal and
            // returns 1.
            if (applyCompat)
            {
                if (!Brand.Is4Story) { Log(opt.BaseDir, "--apply-compat gibt es nur im 4Story-Launcher"); return 1; }
                FourStory.PrepareStart(opt.BaseDir, Path.Combine(opt.BaseDir, opt.Config.ClientExe),
                    s => Log(opt.BaseDir, s));
                return 0;
            }

            if (gameLanguage != null)
            {
                if (!Brand.Is4Story) { Log(opt.BaseDir, "--write-game-language gibt es nur im 4Story-Launcher"); return 1; }
                try
                {
                    var fs = GameSettings.Load4Story(opt);
                    fs.GameLanguage = gameLanguage;
                    fs.Save();
                    return 0;
                }
                catch (Exception ex) { Log(opt.BaseDir, "--write-game-language: " + ex); return 1; }
            }

            // The Is4Story branches come first. The generic branches further down handle the same
            // flags for every other brand. The size is split on 'x': "1920x1080" gives 1920 and
            // 1080, and a size with no 'x' throws and returns 1. The window flag is true unless
            // the mode starts with "full", so "fullscreen" means not windowed.
            if (writeSettings != null && Brand.Is4Story)
            {
                try
                {
                    var size = writeSettings[0].ToLowerInvariant().Split('x');
                    GameSettings.Apply4Story(opt, GameSettings.Load4Story(opt),
                        int.Parse(size[0]), int.Parse(size[1]), !writeSettings[1].StartsWith("full", StringComparison.OrdinalIgnoreCase), writeSettings[2].ToLowerInvariant(), null, null);
                    return 0;
                }
                catch (Exception ex) { Log(opt.BaseDir, "--write-settings: " + ex); return 1; }
            }
            // The three values are music percent, effects percent, and "on" to mute (any other
            // text unmutes). Each value is parsed with the invariant culture, and a bad number
            // throws, is logged and returns 1. A read-only call just logs the current values.
            if ((writeSound != null || readSound) && Brand.Is4Story)
            {
                try
                {
                    var fs = GameSettings.Load4Story(opt);
                    if (writeSound != null)
                    {
                        GameSettings.ApplySound4Story(fs, new FourStorySound
                        {
                            MusicPercent = int.Parse(writeSound[0], CultureInfo.InvariantCulture),
                            EffectsPercent = int.Parse(writeSound[1], CultureInfo.InvariantCulture),
                            Muted = writeSound[2].Equals("on", StringComparison.OrdinalIgnoreCase),
                        });
                        fs.Save();
                        fs = GameSettings.Load4Story(opt); // neu aus der Registry lesen (Selbsttest)
                    }
                    var snd = GameSettings.ReadSound4Story(fs);
                    Log(opt.BaseDir, "Sound: master=" + snd.MasterPercent + " music=" + snd.MusicPercent +
                        " effects=" + snd.EffectsPercent + " muted=" + (snd.Muted ? 1 : 0) + " key=HKCU\\" + fs.KeyPath);
                    return 0;
                }
                catch (Exception ex) { Log(opt.BaseDir, "--write-sound/--read-sound: " + ex); return 1; }
            }
            // Generic form of --write-settings. It writes into GameConfig and passes one fewer
            // trailing argument than the Is4Story form.
            if (writeSettings != null)
            {
                try
                {
                    var size = writeSettings[0].ToLowerInvariant().Split('x');
                    GameSettings.Apply(opt, GameConfig.Load(opt.BaseDir),
                        int.Parse(size[0]), int.Parse(size[1]), !writeSettings[1].StartsWith("full", StringComparison.OrdinalIgnoreCase), writeSettings[2].ToLowerInvariant(), null);
                    return 0;
                }
                catch (Exception ex) { Log(opt.BaseDir, "--write-settings: " + ex); return 1; }
            }
            // In this form the second sound value is VoiceLevel, not an effects percent. The
            // config is saved only when writing.
            if (writeSound != null || readSound)
            {
                try
                {
                    var gc = GameConfig.Load(opt.BaseDir);
                    if (writeSound != null)
                    {
                        GameSettings.ApplySound(opt, gc, new SoundSettings
                        {
                            MusicPercent = int.Parse(writeSound[0], CultureInfo.InvariantCulture),
                            VoiceLevel = int.Parse(writeSound[1], CultureInfo.InvariantCulture),
                            Muted = writeSound[2].Equals("on", StringComparison.OrdinalIgnoreCase),
                        });
                        gc.Save();
                    }
                    var snd = GameSettings.ReadSound(opt, gc);
                    Log(opt.BaseDir, "Sound: music=" + snd.MusicPercent + " voice=" + snd.VoiceLevel +
                        " muted=" + (snd.Muted ? 1 : 0));
                    return 0;
                }
                catch (Exception ex) { Log(opt.BaseDir, "--write-sound/--read-sound: " + ex); return 1; }
            }

            // alte Start-Verknuepfungen auf telraVan.exe ziehen (einmalig, im GUI-Lauf)
            if (!opt.ExplicitDir && opt.ScreenshotPath == null && Brand.LegacyShortcutNames.Length > 0)
                Installer.MigrateLegacyShortcuts(opt.BaseDir, opt.ExePath, s => Log(opt.BaseDir, s));

            // Patch-only returns before the mutex is taken. It therefore never blocks and never
            // gets blocked by a running window instance.
            if (opt.PatchOnly)
                return RunPatchOnly(opt);

            // The mutex is requested with initial ownership. createdNew is false when another
            // process already holds the name.
            using (var mutex = new Mutex(true, Brand.SingleInstanceName, out bool createdNew))
            {
                // Screenshot runs and the run after an update ignore a running instance and open
                // their own window.
                if (!createdNew && opt.ScreenshotPath == null && !opt.AfterUpdate)
                {
                    // Autostart-Handover: laeuft schon ein Launcher, darf kein
                    // zweiter starten. Wartet erst auf den automatisch gestarteten Client und
                    // oeffnet dann das Fenster des laufenden Launchers wieder.
                    if (!opt.AutoStart || HandOverAutoStart(opt, mutex))
                        return 0;
                }

                // Returns the WPF application's exit code when the window closes, and the using
                // block then disposes the mutex.
                return RunWindow(opt);
            }
        }

        /// <summary>
        /// Returns true when the caller should exit, either because the autostart was handed to the
        /// running launcher or because that launcher never answered. Returns false when this
        /// process now owns the mutex and should open its own window. It first waits on the old
        /// client PID. Then, for up to 15 seconds, each round tries AutoStart.Signal and then waits
        /// up to 500 ms for the mutex, so a quickly failing Signal gives about 30 rounds.
        /// </summary>
        private static bool HandOverAutoStart(LaunchOptions opt, Mutex mutex)
        {
            Log(opt.BaseDir, "--autostart: Launcher laeuft bereits, warte auf PID " + opt.WaitPid);
            bool clientExited = AutoStart.WaitForExit(opt.WaitPid, CancellationToken.None);
            Log(opt.BaseDir, clientExited
                ? "alter Client beendet"
                : "Wartezeit abgelaufen, alter Client laeuft noch");
            // Cleared so that opt no longer carries this PID into RunWindow after a false return.
            opt.WaitPid = 0;
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (DateTime.UtcNow < deadline)
            {
                if (AutoStart.Signal())
                {
                    Log(opt.BaseDir, "--autostart an laufenden Launcher uebergeben");
                    return true;
                }
                bool acquired;
                // An abandoned mutex still passes ownership to this thread, so it counts as
                // acquired.
                try { acquired = mutex.WaitOne(500); }
                catch (AbandonedMutexException) { acquired = true; }
                if (acquired)
                {
                    Log(opt.BaseDir, "--autostart: kein Launcher mehr aktiv, starte selbst");
                    return false;
                }
            }
            Log(opt.BaseDir, "--autostart: laufender Launcher antwortet nicht");
            return true;
        }

        // --- Guard-Ticket-Selbsttest (Monitoring) ---------------------------------
        private static int RunGuardTicketTest(LaunchOptions opt, string[] testArgs)
        {
            AttachConsole(-1);
            // Exit codes: 0 means a ticket was received, 4 means the website gave none, and 1
            // means no transport applies or the port is invalid. The login-service path returns 2
            // when the service refuses.
            switch (Brand.GuardTicketTransport)
            {
                case GuardTransport.Website:
                {
                    // The async fetch is waited on synchronously. A null ticket prints an empty
                    // line and writes an empty temp file.
                    var ticket = GuardTicket.Website.FetchAsync(opt.Config.GuardTicketUrl,
                        s => Log(opt.BaseDir, s), 5000).GetAwaiter().GetResult();
                    Console.WriteLine(ticket ?? "");
                    try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "veltedor_guard_ticket_test.txt"), ticket ?? ""); } catch { }
                    return ticket != null ? 0 : 4;
                }
                case GuardTransport.LoginServer:
                    return RunLoginServerTicketTest(opt, testArgs[0], testArgs[1]);
                default:
                    Log(opt.BaseDir, "--guard-ticket-test: dieser Launcher holt kein Guard-Ticket");
                    return 1;
            }
        }

        // Fragt den Logindienst nach einem Guard-Ticket und meldet das Ergebnis
        // (Result, Fehlergrund) - fuer die Diagnose.
        private static int RunLoginServerTicketTest(LaunchOptions opt, string host, string portText)
        {
            // Sends each message to both the console and the log file.
            void Out(string s) { Console.WriteLine(s); Log(opt.BaseDir, s); }
            // The port is parsed with the invariant culture. Text that is not a number returns 1
            // before any network call.
            if (!int.TryParse(portText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var port))
            {
                Out("--guard-ticket-test: ungueltiger Port " + portText);
                return 1;
            }
            Out("Guard-Ticket-Test: " + host + ":" + port + " Version " + GuardTicket.LauncherVersion +
                " Variante " + GuardTicket.Variant);
            var r = GuardTicket.LoginServer.FetchAsync(host, port, GuardTicket.LauncherVersion, CancellationToken.None, null)
                                           .GetAwaiter().GetResult();
            if (r.Ok)
            {
                // The full ticket goes only to the console. The log line leaves it out, so the
                // ticket never reaches the log file.
                Console.WriteLine("Guard-Ticket OK: result=" + r.Result + " ttl=" + r.TtlSeconds + " ticket=" + r.Ticket);
                Log(opt.BaseDir, "Guard-Ticket OK: result=" + r.Result + " ttl=" + r.TtlSeconds);
            }
            else
                Out("Guard-Ticket FEHLER: result=" + r.Result + " error=" + r.Error);
            Console.WriteLine(GuardTicket.EnvName + "=" + r.EnvValue);
            // Exit code 2 means the login service refused or failed. VELTEDOR_GUARD_TICKET is
            // printed in both cases.
            return r.Ok ? 0 : 2;
        }

        /// <summary>
        /// Always returns 0 once the Is4Story check passes, whatever number of files was uploaded.
        /// The timeout comes from the optional second value if it is a positive integer; an empty
        /// or invalid value falls back to CrashUpload.DefaultTimeout. For example, "30" gives 30
        /// seconds.
        /// </summary>
        private static int RunCrashUploadTest(LaunchOptions opt, string[] a)
        {
            if (!Brand.Is4Story) { Log(opt.BaseDir, "--crash-upload-test gibt es nur im 4Story-Launcher"); return 1; }
            var timeout = int.TryParse(a[1], out var sec) && sec > 0
                ? TimeSpan.FromSeconds(sec) : CrashUpload.DefaultTimeout;
            var folders = CrashUpload.CrashFolders(opt.BaseDir, opt.Config.ClientExe, false);
            int n = CrashUpload.RunAsync(a[0], folders,
                Patcher.CurrentVersion.ToString(), "test-manifest",
                CrashUpload.ClientVersion(Path.Combine(opt.BaseDir, opt.Config.ClientExe)),
                Environment.GetEnvironmentVariable("VELTEDOR_TEST_CRASH_ACCOUNT"),
                m => Log(opt.BaseDir, m), timeout, CancellationToken.None).GetAwaiter().GetResult();
            Log(opt.BaseDir, "crash-upload-test: " + n + " hochgeladen");
            return 0;
        }

        /// <summary>
        /// Exit codes: 0 for NoChange or Updated, 2 for Offline or when no patch mirrors are
        /// configured, and 1 for any other outcome or an exception.
        /// </summary>
        private static int RunPatchOnly(LaunchOptions opt)
        {
            AttachConsole(-1);
            void Out(string s) { Console.WriteLine(s); Log(opt.BaseDir, s); }
            Out("telraVan " + Patcher.CurrentVersion + " --patch-only in " + opt.BaseDir);
            if (opt.Config.PatchMirrors.Count == 0)
            {
                Out("FEHLER: keine Patch-URL in launcher.ini");
                return 2;
            }
            // Download progress is throttled. A line is printed when the file index changes or the
            // percent enters a new band of ten. For example, on file 3 the values 12, 18 and 21
            // print only 12 and 21. MB/s is bytes per second divided by 1048576.
            int lastPct = -1, lastIdx = -1;
            // SyncProgress runs the callback directly on the reporting thread under a lock. This
            // keeps lastPct and lastIdx consistent when reports arrive from several threads.
            var sync = new SyncProgress(p =>
            {
                if (p.Phase != PatchPhase.Downloading) return;
                int pct = (int)p.Percent;
                if (p.Index == lastIdx && pct / 10 == lastPct / 10) return;
                lastPct = pct; lastIdx = p.Index;
                Out(string.Format("  [{0,3}%] {1}/{2} {3} ({4:0.00} MB/s)",
                    pct, p.Index, p.Count, p.FileName, p.BytesPerSecond / 1048576.0));
            });
            try
            {
                // selfUpdate nur probieren wenn das nicht schon der Zweitlauf nach einem Self-Update ist
                bool allowSelf = !opt.NoSelfUpdate && !opt.AfterUpdate;
                var patcher = new Patcher(opt.Config, opt.BaseDir, opt.ExePath, allowSelf, sync) { Log = Out };
                var res = patcher.RunAsync(opt.Repair, CancellationToken.None).GetAwaiter().GetResult();
                // After a launcher self-update, this process goes on to patch the client in a
                // second run with self-update disabled. This prevents a loop.
                if (res.Outcome == PatchOutcome.RestartForLauncherUpdate)
                {
                    Out("Launcher-Self-Update eingespielt (" + res.Message + "), patche Client weiter ...");
                    res = new Patcher(opt.Config, opt.BaseDir, opt.ExePath, false, sync) { Log = Out }
                          .RunAsync(opt.Repair, CancellationToken.None).GetAwaiter().GetResult();
                }
                // Cleanup runs only after a successful patch outcome.
                if (Brand.Is4Story && (res.Outcome == PatchOutcome.NoChange || res.Outcome == PatchOutcome.Updated))
                    FourStory.CleanupForbidden(opt.BaseDir, Out);
                Out("Ergebnis: " + res.Outcome + " - " + res.Message +
                    " | geladen: " + res.Downloaded + " (" + (res.BytesDownloaded / 1024.0).ToString("0.0") + " KiB), geloescht: " + res.Deleted);
                // per Parameter eine Desktop-Verknuepfung nachtragen
                if (opt.DesktopShortcut && (res.Outcome == PatchOutcome.NoChange || res.Outcome == PatchOutcome.Updated))
                {
                    // Marking the install with true adds the desktop shortcut. This only happens
                    // after a successful patch and when --desktop-shortcut was given.
                    Installer.MarkInstalled(opt.BaseDir, opt.ExePath, true);
                    Out("Desktop-Verknuepfung angelegt: " + Path.Combine(Installer.DesktopDir, Brand.ShortcutName));
                }
                return res.Outcome == PatchOutcome.NoChange || res.Outcome == PatchOutcome.Updated
                    ? 0 : (res.Outcome == PatchOutcome.Offline ? 2 : 1);
            }
            catch (Exception ex) { Out("FEHLER: " + ex); return 1; }
        }

        /// <summary>
        /// Deletes only an exe whose name starts with telraVan-migrate- and that sits under the temp
        /// folder. Any other path is ignored.
        /// </summary>
        private static void DeleteMigrateTemp(string file)
        {
            try
            {
                // Any exception, including one from an invalid path, is swallowed by the outer
                // catch.
                var full = Path.GetFullPath(file);
                // eine schlampig eingetippte Pfadangabe darf nicht irgendeine Datei loeschen
                if (!Path.GetFileName(full).StartsWith("telraVan-migrate-", StringComparison.OrdinalIgnoreCase) ||
                    !full.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                    !full.StartsWith(Path.GetFullPath(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase))
                    return;
                // The deletion task is not awaited. While File.Delete throws, it retries every 500
                // ms up to 40 times (about 20 seconds) and stops as soon as the file is gone.
                // Thread-pool threads do not keep the process alive, so a process that exits
                // sooner ends the retries.
                Task.Run(async () =>
                {
                    for (int i = 0; i < 40 && File.Exists(full); i++)
                    {
                        try { File.Delete(full); break; }
                        catch { await Task.Delay(500).ConfigureAwait(false); }
                    }
                });
            }
            catch { }
        }

        /// <summary>
        /// The first successful call fixes the log location from its baseDir; later calls ignore
        /// their baseDir. The file is overwritten at each process start (append false), lines carry
        /// a local-time timestamp, and every write is flushed. If opening fails, the error is
        /// swallowed, _log stays null, and the next call tries again.
        /// </summary>
        public static void Log(string baseDir, string msg)
        {
            lock (_logLock)
            {
                try
                {
                    if (_log == null)
                    {
                        var dir = Path.Combine(baseDir, Patcher.DataDirName);
                        Directory.CreateDirectory(dir);
                        _log = new StreamWriter(Path.Combine(dir, "launcher.log"), false, new UTF8Encoding(false)) { AutoFlush = true };
                    }
                    _log.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + "  " + msg);
                }
                catch { }
            }
        }

        // Start aus dem Temp-Ordner (per Klick im ZIP): da gehoert der Launcher nicht hin.
        // headless (--patch-only/--uninstall): Ausgabe ans Konsolenfenster des Elternprozesses haengen.
        private static int RefuseTemp(LaunchOptions opt, bool headless)
        {
            // Both paths exit with 3, so a caller can tell this case apart from patch results.
            if (headless)
            {
                AttachConsole(-1);
                Console.WriteLine("Bitte entpacke zuerst den Ordner telraVan und starte den Launcher dort. (Start aus einem Temp-Ordner: " + opt.BaseDir + ")");
                return 3;
            }
            ShowTempNotice(opt);
            return 3;
        }

        private static void ShowTempNotice(LaunchOptions opt)
        {
            // InitializeComponent loads the application resources before Loc and the window use
            // them. The dialog runs modally without app.Run.
            var app = new App();
            app.InitializeComponent();
            Loc.Apply(opt.Config.Language);
            new Views.NoticeWindow(Loc.Get("Str.Temp.Title"), Loc.Get("Str.Temp.Text"), Loc.Get("Str.Notice.Ok"))
            {
                Hint = Loc.Get("Str.Temp.Hint"),
            }.ShowDialog();
        }

        // Mono cannot load a method that names a WPF type, so the window start stays out of Main.
        private static int RunWindow(LaunchOptions opt)
        {
            // The App is created before Loc.Apply and the window, so the localised resources exist
            // when MainWindow is built.
            var app = new App();
            app.InitializeComponent();
            Loc.Apply(opt.Config.Language);
            var win = new Views.MainWindow(opt);
            return app.Run(win);
        }

        // Start aus einem Sammelordner: in den eigenen Ordner umziehen und von dort neu starten.
        private static int RelocateAndRestart(LaunchOptions opt, string[] args, bool headless)
        {
            string target, sourceExe;
            try
            {
                // Returns the path of the exe in the new folder and, through the out parameter,
                // the exe left behind for deletion. On failure, headless runs print to the parent
                // console and GUI runs show a dialog; both return 1.
                target = Installer.Relocate(opt.ExePath, out sourceExe);
            }
            catch (Exception ex)
            {
                if (headless)
                {
                    AttachConsole(-1);
                    Console.WriteLine("FEHLER: Ordner telraVan konnte nicht angelegt werden: " + ex.Message);
                    return 1;
                }
                ShowRelocateError(opt, ex);
                return 1;
            }
            var sb = new StringBuilder();
            // Arguments that contain a space are wrapped in quotes when rebuilt. For example,
            // C:\My Games is passed as "C:\My Games".
            foreach (var argument in args)
                sb.Append(argument.IndexOf(' ') >= 0 ? "\"" + argument + "\"" : argument).Append(' ');
            // The trailing backslash is trimmed because, under Windows argument parsing, a
            // backslash before the closing quote would escape it. "C:\X\" would turn into a
            // literal quote.
            sb.Append("--relocated-from \"").Append(opt.BaseDir.TrimEnd('\\')).Append('"');
            var psi = new ProcessStartInfo(target, sb.ToString())
            {
                WorkingDirectory = Path.GetDirectoryName(target),
                UseShellExecute = false,
            };
            var child = Process.Start(psi);
            int code = 0;
            // Only headless runs wait for the new process and pass on its exit code. A GUI start
            // returns 0 at once.
            if (headless)
            {
                AttachConsole(-1);
                Console.WriteLine("Launcher in eigenen Ordner verschoben: " + Path.GetDirectoryName(target));
                child.WaitForExit();
                code = child.ExitCode;
            }
            // The old exe is handed to DeleteAfterExit in both cases, after the child has started.
            Installer.DeleteAfterExit(sourceExe);
            return code;
        }

        private static void ShowRelocateError(LaunchOptions opt, Exception ex)
        {
            var app = new App();
            app.InitializeComponent();
            Loc.Apply(opt.Config.Language);
            new Views.NoticeWindow(Loc.Get("Str.Relocate.ErrTitle"), Loc.Format("Str.Relocate.ErrText", ex.Message), Loc.Get("Str.Notice.Ok")).ShowDialog();
        }

        /// <summary>
        /// A synchronous IProgress. Unlike Progress&lt;T&gt;, it does not post to a captured
        /// context; each Report call runs the callback at once under a lock on this instance.
        /// </summary>
        private sealed class SyncProgress : IProgress<PatchProgress>
        {
            private readonly Action<PatchProgress> _report;

            public SyncProgress(Action<PatchProgress> report)
            {
                _report = report;
            }

            public void Report(PatchProgress value)
            {
                lock (this)
                {
                    _report(value);
                }
            }
        }
    }
}

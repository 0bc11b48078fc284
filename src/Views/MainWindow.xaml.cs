/*
 * Runs the launcher window: on load it starts a background listener for start signals, optionally
 * waits for an old client process, then runs the patcher off the UI thread. The patch result
 * decides what comes next: a restart after a launcher update, or a crash upload in the background,
 * first-install steps and enabling the start button. StartClient optionally fetches a ticket,
 * launches the client with it in the environment, hides the window until the client exits and then
 * restores it. One CancellationTokenSource, cancelled in OnClosed, stops the patch run, the
 * upload, the autostart wait and the listener. In screenshot mode, all of this is skipped, and the
 * rendered window is saved as a PNG.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SydeRel.Core;

namespace SydeRel.Views
{
    /// <summary>
    /// Das Launcher-Fenster: patcht beim Laden, laedt Absturzberichte hoch und startet den Client.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly LaunchOptions _opt;
        // Abgebrochen beim Schliessen: Patchlauf, Upload, Warten auf --wait-pid und der Signal-Thread.
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Set only with --autostart; true means the waited-for process ended, false means the wait
        /// was cancelled or timed out.
        /// </summary>
        private Task<bool> _wait;

        public MainWindow(LaunchOptions opt)
        {
            _opt = opt;
            InitializeComponent();
            Title = Brand.LauncherTitle;
            VersionText.Text = Brand.VersionLabel + " " + Patcher.CurrentVersion;
            // Only in screenshot mode, the bar shows a fixed value instead of patch progress.
            if (opt.ScreenshotPath != null) Bar.Value = opt.ScreenshotProgress;
        }

        private string ClientPath => Path.Combine(_opt.BaseDir, _opt.Config.ClientExe);

        private void Log(string msg)
        {
            Program.Log(_opt.BaseDir, msg);
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Screenshot: kein Patchlauf, kein Upload und kein Listener (der wuerde Signale abfangen).
            if (_opt.ScreenshotPath != null) return;
            Log("Fenster geladen, " + Brand.LauncherTitle + " " + Patcher.CurrentVersion + " in " + _opt.BaseDir);
            // Runs as a background thread so it cannot keep the process alive after the window
            // closes.
            new Thread(Listen) { IsBackground = true }.Start();
            if (_opt.AutoStart)
            {
                Log("--autostart: warte auf PID " + _opt.WaitPid);
                // The wait starts before the patch run so both proceed in parallel; RunPatch
                // awaits it only after a successful patch.
                _wait = Task.Run(() => AutoStart.WaitForExit(_opt.WaitPid, _cts.Token));
            }
            await RunPatch();
        }

        // Jedes Startsignal eines zweiten Launchers (Program.HandOverAutoStart) holt das Fenster nach vorn.
        private void Listen()
        {
            using (var ev = AutoStart.CreateListener())
            {
                // WaitAny returns 0 for a start signal and 1 once the window's token is cancelled,
                // which ends the loop and disposes the listener.
                while (WaitHandle.WaitAny(new[] { ev, _cts.Token.WaitHandle }) == 0)
                {
                    Log("Startsignal erhalten, zeige Fenster");
                    // The listener runs on a worker thread, so window calls must be marshalled to
                    // the UI thread.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Show();
                        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
                        Activate();
                    }));
                }
            }
        }

        private async Task RunPatch()
        {
            // Checked before patching so that a client created by this run is recognised as a
            // first install.
            bool hadClient = File.Exists(ClientPath);
            // Kein Self-Update im Zweitlauf nach einem Self-Update.
            bool allowSelf = !_opt.NoSelfUpdate && !_opt.AfterUpdate;
            Log("Patchlauf startet (Self-Update " + (allowSelf ? "an" : "aus") + ", Reparatur " + (_opt.Repair ? "an" : "aus") + ")");
            // Auf dem UI-Thread angelegt, also kommen die Meldungen auf dem UI-Thread an.
            var progress = new Progress<PatchProgress>(ShowProgress);
            PatchResult res;
            try
            {
                var patcher = new Patcher(_opt.Config, _opt.BaseDir, _opt.ExePath, allowSelf, progress) { Log = Log };
                // Task.Run keeps manifest parsing and hashing off the UI thread; any exception
                // that escapes the patcher becomes a Failed result.
                res = await Task.Run(() => patcher.RunAsync(_opt.Repair, _cts.Token));
            }
            catch (Exception ex)
            {
                res = new PatchResult { Outcome = PatchOutcome.Failed, Message = ex.Message };
            }
            Log("Patch-Ergebnis: " + res.Outcome + " - " + res.Message);
            if (res.Outcome == PatchOutcome.RestartForLauncherUpdate)
            {
                Log("Launcher-Update eingespielt, starte neu");
                // The new launcher receives the original arguments plus --after-update, which
                // turns self-update off in that run.
                Process.Start(_opt.ExePath, ("--after-update " + _opt.RawArgs).Trim());
                Close();
                return;
            }
            // The upload runs even when patching failed or went offline, with the manifest version
            // if one was read.
            StartUpload(res.Version);
            bool ok = res.Outcome == PatchOutcome.NoChange || res.Outcome == PatchOutcome.Updated;
            if (ok)
            {
                if (Brand.Is4Story) FourStory.CleanupForbidden(_opt.BaseDir, Log);
                if (!hadClient)
                {
                    Installer.MarkInstalled(_opt.BaseDir, _opt.ExePath, true);
                    Log("Erstinstallation: Verknuepfungen angelegt");
                }
                Bar.Value = 100;
                StatusText.Text = Loc.Get("Str.Main.Ready");
            }
            else
                StatusText.Text = Loc.Format(res.Outcome == PatchOutcome.Offline ? "Str.Main.Offline" : "Str.Main.Failed", res.Message);
            // After a failed or offline patch, starting stays possible as long as a client file
            // exists.
            StartButton.IsEnabled = ok || File.Exists(ClientPath);
            if (ok && _wait != null)
            {
                Log(await _wait ? "--autostart: alter Client beendet" : "--autostart: Warten abgebrochen oder Zeit um");
                // Nicht, wenn das Fenster zu ist oder der Client schon per Knopf laeuft.
                if (!_cts.IsCancellationRequested && StartButton.IsEnabled)
                {
                    Log("--autostart: starte Client");
                    await StartClient();
                }
            }
        }

        private void ShowProgress(PatchProgress p)
        {
            Bar.Value = p.Percent;
            // BytesPerSecond is divided by 1048576 for MiB/s; for example, 2097152 B/s shows as
            // 2.0.
            StatusText.Text = p.Phase == PatchPhase.Downloading
                ? Loc.Format("Str.Main.Downloading", p.Index, p.Count, p.FileName, p.BytesPerSecond / 1048576.0)
                : Loc.Get("Str.Main.Checking");
        }

        // Laeuft neben dem Fenster weiter; die Manifest-Version kommt aus dem Patch-Ergebnis.
        private void StartUpload(string manifestVersion)
        {
            var c = _opt.Config;
            // Fire-and-forget: the window never awaits this task, and its token stops it on close.
            Task.Run(async () =>
            {
                int n = await CrashUpload.RunAsync(c.CrashUploadUrl, CrashUpload.CrashFolders(_opt.BaseDir, c.ClientExe, true),
                    Patcher.CurrentVersion.ToString(), manifestVersion, CrashUpload.ClientVersion(ClientPath), null,
                    Log, CrashUpload.DefaultTimeout, _cts.Token);
                Log("Absturzberichte: " + n + " hochgeladen");
            });
        }

        private async void OnStart(object sender, RoutedEventArgs e)
        {
            await StartClient();
        }

        private async Task StartClient()
        {
            // Disabling the button also stops the autostart path from starting a second client.
            StartButton.IsEnabled = false;
            // Saved so the patch status returns after the client exits.
            var status = StatusText.Text;
            StatusText.Text = Loc.Get("Str.Main.Starting");
            var exe = ClientPath;
            try
            {
                if (Brand.Is4Story) FourStory.PrepareStart(_opt.BaseDir, exe, Log);
                var psi = new ProcessStartInfo(exe) { WorkingDirectory = _opt.BaseDir, UseShellExecute = false };
                if (Brand.UsesGuardTicket)
                {
                    string ticket, error = "";
                    if (Brand.GuardTicketTransport == GuardTransport.Website)
                    {
                        Log("Guard-Ticket von " + _opt.Config.GuardTicketUrl);
                        // The website transport returns null on failure without a reason, so error
                        // stays "".
                        ticket = await GuardTicket.Website.FetchAsync(_opt.Config.GuardTicketUrl, Log, 5000);
                    }
                    else
                    {
                        var r = await GuardTicket.LoginServer.FetchAsync(_opt.Config.ServerHost, _opt.Config.ServerPort,
                            GuardTicket.LauncherVersion, _cts.Token, Log);
                        // A failed login-server result maps to null, and its Error text is shown.
                        ticket = r.Ok ? r.EnvValue : null;
                        error = r.Error;
                    }
                    if (ticket == null)
                    {
                        // Ohne Ticket startet nichts.
                        Log("Guard-Ticket fehlgeschlagen: " + error);
                        StatusText.Text = Loc.Format("Str.Main.TicketError", error);
                        StartButton.IsEnabled = true;
                        return;
                    }
                    // The ticket reaches the client only through this environment variable, which
                    // needs UseShellExecute false.
                    psi.EnvironmentVariables[GuardTicket.EnvName] = ticket;
                }
                using (var p = Process.Start(psi))
                {
                    Log("Client gestartet: " + exe + " (PID " + p.Id + ")");
                    Hide();
                    // The wait runs on the thread pool so the hidden window's UI thread stays
                    // responsive.
                    await Task.Run(() => p.WaitForExit());
                    Log("Client beendet, Code " + p.ExitCode);
                }
                StatusText.Text = status;
                Show();
                Activate();
            }
            catch (Exception ex)
            {
                Log("Client-Start fehlgeschlagen: " + ex.Message);
                StatusText.Text = Loc.Format("Str.Main.StartError", ex.Message);
            }
            // Reached after a normal exit and after a start error alike; the ticket failure path
            // re-enables the button itself.
            StartButton.IsEnabled = true;
        }

        // --screenshot: das gerenderte Fenster als PNG speichern und schliessen.
        private void OnRendered(object sender, EventArgs e)
        {
            if (_opt.ScreenshotPath == null) return;
            try
            {
                // Renders Root at 96 DPI, with its size rounded up to whole pixels so nothing is
                // clipped.
                var bmp = new RenderTargetBitmap((int)Math.Ceiling(Root.ActualWidth), (int)Math.Ceiling(Root.ActualHeight),
                    96, 96, PixelFormats.Pbgra32);
                bmp.Render(Root);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bmp));
                using (var fs = File.Create(_opt.ScreenshotPath)) enc.Save(fs);
                Log("Screenshot gespeichert: " + _opt.ScreenshotPath);
            }
            catch (Exception ex) { Log("Screenshot fehlgeschlagen: " + ex.Message); }
            // Closes even when saving failed, so screenshot mode always ends.
            Close();
        }

        private void OnClosed(object sender, EventArgs e)
        {
            Log("Fenster geschlossen");
            // Cancelling stops the listener thread, the patch run, the upload and the autostart
            // wait.
            _cts.Cancel();
        }
    }
}

/*
 * Moves a legacy install to the new name in two processes. Needed decides from the running exe
 * name, the folder name and a per-folder attempt counter whether to migrate. Start copies the
 * running exe to the temp folder and launches that copy with FinishArg, its own PID, the folder,
 * the exe path and the original arguments. Finish runs in that copy: it waits for the parent to
 * exit, renames the folder if possible, writes the new exe, deletes legacy exe files, migrates the
 * data folder and shortcuts, appends a log, and restarts the new exe. MigrateDataDir can also be
 * called on its own.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace SydeRel.Core
{
    //Umbenennung dallatro -> telraVan (Ordner, EXE, Datenordner, Verknuepfungen).
    public static class RenametelraVan
    {
        public const string FinishArg = "--migrate-finish";
        public const string MigratedArg = "--migrated";
        const string AttemptsFile = "migrate_attempts.txt";
        const int MaxFolderAttempts = 3;
        /// <summary>
        /// If the brand defines no legacy exe names, MigrateDataDir and Needed do nothing.
        /// </summary>
        public static bool Applies { get { return Brand.Is4Story && Brand.LegacyExeNames.Length > 0; } }
        static bool IsLegacyExe(string exePath)
        {
            return Brand.LegacyExeNames.Any(n => string.Equals(Path.GetFileName(exePath), n, StringComparison.OrdinalIgnoreCase));
        }
        static bool IsLegacyFolder(string dir)
        {
            // Trailing separators are trimmed first because GetFileName of a path ending in a
            // slash is empty, so such a path would otherwise never match.
            return Brand.LegacyFolderNames.Any(n => string.Equals(Path.GetFileName(dir.TrimEnd('\\', '/')), n, StringComparison.OrdinalIgnoreCase));
        }

        //Altes Datenverzeichnis .dallatro nach .telravan umbenennen.
        public static void MigrateDataDir(string dir, Action<string> log = null)
        {
            if (!Applies) return;
            string msg = null;
            try
            {
                string oldd = Path.Combine(dir, ".dallatro");
                string newd = Path.Combine(dir, ".telravan");
                // The folder is moved only if the target is missing, so an existing .telravan is
                // never overwritten or merged.
                if (Directory.Exists(oldd) && !Directory.Exists(newd)) { Directory.Move(oldd, newd); msg = "Datenordner .dallatro -> .telravan"; }
            }
            catch (Exception ex) { msg = "Datenordner nicht umbenannt: " + ex.Message; }
            Patcher.ResolveDataDir(dir); //unabhaengig vom Ergebnis neu bestimmen
            if (msg != null && log != null) log(msg);
        }

        //Soll diese Sitzung umbenannt werden? Ordner-Umbenennung nur, solange der
        //Versuchs-Zaehler unter 3 liegt.
        public static bool Needed(string dir, string exePath)
        {
            if (!Applies) return false;
            // A legacy exe name always triggers migration, whatever the counter says; only the
            // folder-rename case is capped.
            if (IsLegacyExe(exePath)) return true;
            // The folder case counts only while no sibling folder with the new name exists, since
            // Finish would skip the rename then anyway.
            if (IsLegacyFolder(dir)
                && !Directory.Exists(Path.Combine(Path.GetDirectoryName(dir.TrimEnd('\\', '/')) ?? "", Brand.FolderName)))
                return FolderAttempts(dir) < MaxFolderAttempts;
            return false;
        }
        /// <summary>
        /// A missing or unparsable counter file counts as zero. Example: the file holds "2", 2 &lt;
        /// 3, so Needed is still true; after the third Start it holds 3 and Needed turns false.
        /// </summary>
        static int FolderAttempts(string dir) { try { string f = Path.Combine(dir, Patcher.DataDirName, AttemptsFile); return int.Parse(File.ReadAllText(f).Trim()); } catch { return 0; } }
        static void SetFolderAttempts(string dir, int n) { try { Directory.CreateDirectory(Path.Combine(dir, Patcher.DataDirName)); File.WriteAllText(Path.Combine(dir, Patcher.DataDirName, AttemptsFile), n.ToString()); } catch { } }

        //Neuer Prozess startet aus TEMP -> Launcher-EXE und Ordner werden frei (Ordner-Rename)
        //und telraVan.exe kann geschrieben werden. Temp-Kopie mit eigener PID.
        static string Quote(string a) { return a.IndexOf(' ') < 0 && a.IndexOf('"') < 0 ? a : "\"" + a.Replace("\"", "") + "\""; }
        public static bool Start(string dir, string exePath, string[] args, Action<string> log)
        {
            try
            {
                // The PID in the temp name keeps separate launcher processes from sharing one
                // copy; overwrite replaces a leftover with the same name.
                string tmp = Path.Combine(Path.GetTempPath(), "telraVan-migrate-" + Process.GetCurrentProcess().Id + ".exe");
                File.Copy(exePath, tmp, true);
                // The counter is raised before the launch, so a run that crashes later still uses
                // up an attempt.
                if (IsLegacyFolder(dir)) SetFolderAttempts(dir, FolderAttempts(dir) + 1);
                StringBuilder sb = new StringBuilder();
                // Trailing backslashes are trimmed from dir because a backslash right before the
                // closing quote would escape it. Finish reads PID, folder and exe path by
                // position, so this order must stay.
                sb.Append(FinishArg).Append(' ').Append(Process.GetCurrentProcess().Id).Append(' ')
                  .Append(Quote(dir.TrimEnd('\\'))).Append(' ').Append(Quote(exePath));
                foreach (string a in args) sb.Append(' ').Append(Quote(a));
                Process.Start(new ProcessStartInfo(tmp, sb.ToString()) { UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
                if (log != null) log("Umstellung auf telraVan gestartet (" + tmp + ")");
                return true;
            }
            catch (Exception ex) { if (log != null) log("Umstellung auf telraVan nicht moeglich, Launcher laeuft weiter: " + ex.Message); return false; }
        }

        //Der eigentliche Umzug, laeuft im Temp-Prozess. Rueckgabe: Prozess-ExitCode.
        public static int Finish(string[] args, string selfExe)
        {
            List<string> log = new List<string>();
            // With fewer than three arguments nothing is touched and exit code 1 is returned.
            if (args.Length < 3) return 1;
            // If the PID does not parse it stays 0; the wait below swallows any failure.
            int parentPid; int.TryParse(args[0], out parentPid);
            string dir = args[1];
            string exePath = args[2];
            // --after-update is not forwarded to the restarted exe.
            var rest = args.Skip(3).Where(a => !a.Equals("--after-update", StringComparison.OrdinalIgnoreCase)).ToList();
            Action<string> le = s => log.Add(DateTime.Now.ToString("HH:mm:ss.fff") + "  " + s);

            // Waits at most 30 seconds and then continues even if the parent is still running.
            try { using (Process p = Process.GetProcessById(parentPid)) p.WaitForExit(30000); } catch { }
            Thread.Sleep(300); //Datei-Locks loesen

            //Zielordner der telraVan-Installation
            string newdir = dir;
            if (IsLegacyFolder(dir))
            {
                string parent = Path.GetDirectoryName(dir.TrimEnd('\\', '/'));
                string target = Path.Combine(parent ?? "", Brand.FolderName);
                // Renames only if the target name is free as both a folder and a file. It makes 10
                // tries 500 ms apart, about 5 seconds; if all fail, newdir stays dir.
                if (parent != null && !Directory.Exists(target) && !File.Exists(target))
                    for (int i = 0; i < 10; i++)
                    {
                        try { Directory.Move(dir, target); newdir = target; le("Ordner umbenannt: " + dir + " -> " + target); break; }
                        catch (Exception ex) { if (i == 9) le("Ordner nicht umbenannt (bleibt " + dir + "): " + ex.Message); Thread.Sleep(500); }
                    }
            }

            //EXE anlegen/ersetzen
            string newexe = Path.Combine(newdir, Brand.InstalledExeName);
            // If the copy fails, newexe falls back to the old exe name inside newdir, so the
            // restart still has a target.
            try { File.Copy(selfExe, newexe, true); le("EXE: " + newexe); }
            catch (Exception ex) { le("telraVan.exe nicht anlegbar: " + ex.Message); newexe = Path.Combine(newdir, Path.GetFileName(exePath)); }

            // Skipped when the names match, because the loop would otherwise delete the exe just
            // written; read-only is cleared before deleting.
            if (!string.Equals(Path.GetFileName(newexe), Path.GetFileName(exePath), StringComparison.OrdinalIgnoreCase))
                foreach (string legacy in Brand.LegacyExeNames)
                    foreach (string suf in new[] { "", ".old", ".new" })
                    {
                        string f = Path.Combine(newdir, legacy + suf);
                        try { if (File.Exists(f)) { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); le("geloescht: " + f); } }
                        catch (Exception ex) { le("nicht geloescht: " + f + " (" + ex.Message + ")"); }
                    }

            // Passing le sends MigrateDataDir's message into migrate.log.
            MigrateDataDir(newdir, le);
            // Both folders are passed so shortcuts pointing at the old or the new location are
            // replaced.
            try { Installer.ReplaceLegacyShortcuts(new[] { dir, newdir }, newexe, newdir, le); }
            catch (Exception ex) { le("Verknuepfungen: " + ex.Message); }
            // The client exe's compat entry at the old path is removed only when the folder
            // actually moved.
            if (!string.Equals(newdir, dir, StringComparison.OrdinalIgnoreCase))
                try { CompatFlags.Remove(Path.Combine(dir, Brand.DefaultClientExe)); } catch { }
            try { Directory.CreateDirectory(Path.Combine(newdir, Patcher.DataDirName));
                  // The log is appended without a BOM, before the restart.
                  File.AppendAllText(Path.Combine(newdir, Patcher.DataDirName, "migrate.log"), string.Join(Environment.NewLine, log) + Environment.NewLine, new UTF8Encoding(false)); } catch { }
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (string a in rest) sb.Append(Quote(a)).Append(' ');
                sb.Append(MigratedArg).Append(" --delete-file ").Append(Quote(selfExe)); //Temp-Kopie weg
                Process.Start(new ProcessStartInfo(newexe, sb.ToString()) { UseShellExecute = false, WorkingDirectory = newdir });
                // Exit code 0 means the new exe was started; a failed start returns 1.
                return 0;
            }
            catch { return 1; }
        }
    }
}

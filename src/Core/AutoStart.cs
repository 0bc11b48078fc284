using System;
using System.Diagnostics;
using System.Threading;

namespace SydeRel.Core {
  /// <summary>
  /// Koordination zwischen Launcher-Instanzen: Warten auf das Ende eines anderen Prozesses und
  /// ein benanntes Event als Startsignal.
  /// </summary>
  public static class AutoStart {
    public static readonly TimeSpan MaxWait = TimeSpan.FromMinutes(5);
    public const string EventName = Brand.AutoStartEventName;

    /// <summary>
    /// Wartet, bis pid nicht mehr lebt. ct bricht das Warten ab (Fenster schliesst), MaxWait ist
    /// die Grenze gegen einen Prozess, der haengt. Rueckgabe: true = beendet/nicht mehr vorhanden,
    /// false = abgebrochen oder Zeit um.
    /// </summary>
    public static bool WaitForExit(Int32 pid, CancellationToken ct) {
      // A pid of 0 or below means there is nothing to wait for.
      if (pid <= 0) return true;                       // kein wartender Launcher
      Process p;
      // GetProcessById throws if no process has this pid, which counts as already ended.
      try { p = Process.GetProcessById(pid); }
      catch (Exception) { return true; }                // schon weg (Race) oder keine Rechte
      using (p) {
        // PID-Wiederverwendung abfangen: ist der Prozess unter dieser PID juenger als wir selbst
        // oder sind wir es selbst, ist es nicht der erwartete Prozess.
        try {
          // StartTime can throw (for example on denied access). The reuse check is then skipped
          // and the wait runs normally.
          using (var self = Process.GetCurrentProcess()) {
            if (p.Id == self.Id || p.StartTime > self.StartTime) return true;
          }
        } catch (Exception) {}
        var sw = Stopwatch.StartNew();
        try {
          // The wait is bounded by MaxWait, so at most five minutes in 250 ms steps.
          while (!p.WaitForExit(250)) {                 // 250 ms: Abbruch ist spuerbar schnell
            if (ct.IsCancellationRequested || sw.Elapsed >= MaxWait) return false;
          }
          return true;
        } catch (Exception) {
          return true;                                 // Wait-Fehler: weiter
        }
      }
    }

    /// <summary>Startsignal an den wartenden Launcher; fehlt das Event, kommt false zurueck.</summary>
    public static Boolean Signal() {
      try {
        // OpenExisting throws if no launcher has created the event. That case returns false.
        using (var ev = EventWaitHandle.OpenExisting(EventName)) return ev.Set();
      } catch (Exception) { return false; }
    }

    /// <summary>
    /// AutoReset: each Set releases one waiting thread and then resets. If the name already exists,
    /// the existing event is opened.
    /// </summary>
    public static EventWaitHandle CreateListener() {
      return new EventWaitHandle(false, EventResetMode.AutoReset, EventName);
    }
  }
}

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace ElraVel
{
    /// <summary>
    /// Starteinstieg: lädt die Overlay-Seiten, sorgt für eine einzige laufende
    /// Instanz, übernimmt alte Einstellungen und öffnet das Studiofenster. Mit
    /// <c>--versteckt</c> bleibt das Fenster zunächst verborgen, <c>--reiter &lt;name&gt;</c>
    /// öffnet es auf diesem Reiter, <c>--vorschau &lt;sprache&gt;</c> startet die Studio-Vorschau
    /// (Beispieldaten, ohne Server und Plattformen) und <c>--snapshot &lt;png&gt;</c> hält die
    /// Reiter als Bild fest und beendet sich danach (mit <c>--reiter</c> einen, sonst alle).
    /// </summary>
    public static class Programm
    {
        public static readonly string Ordner =
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        [STAThread]
        public static int Main(string[] args)
        {
            // Adds TLS 1.2 to the enabled protocols without removing the ones already set.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // Must happen before any window exists so the taskbar groups the windows under this
            // id.
            try { SetCurrentProcessExplicitAppUserModelID(Produkt.AppId); }
            catch (Exception) { }
            try { WebPaket.Laden(); }
            catch (Exception ex) { WebPaket.Quelle = "Laden fehlgeschlagen: " + ex.Message; }
            WebPaket.AlteKopieEntfernen();
            bool neu;
            // The named mutex decides which process is the first instance; the named event lets
            // later starts signal it.
            using (var einzeln = new Mutex(true, "GlowCast.Studio.Einzeln", out neu))
            using (var zeigen = new EventWaitHandle(false, EventResetMode.AutoReset, "GlowCast.Studio.Zeigen"))
            {
                if (!neu)
                {
                    // Schon laufende Instanz nach vorn holen.
                    try { AllowSetForegroundWindow(-1); } catch (Exception) { }
                    // Wakes the first instance's waiter thread, which shows its window; this
                    // process then exits without loading anything further.
                    zeigen.Set();
                    return 0;
                }
                try
                {
                    // Runs only in the first instance, so two processes never copy the old
                    // settings at the same time.
                    int uebernommen = Speicher.Uebernehmen(Produkt.AlterDatenOrdner, Produkt.DatenOrdner);
                    if (uebernommen > 0) Protokoll.Schreibe(uebernommen + " Datei(en) aus " + Produkt.AlterDatenOrdner + " übernommen");
                }
                catch (Exception ex) { Protokoll.Schreibe("Übernahme der alten Einstellungen fehlgeschlagen: " + ex.Message); }
                Protokoll.Schreibe("GlowCast " + Produkt.Version + " gestartet, Overlay-Seiten: " + WebPaket.Quelle);
                // When a prepared update is started, this process ends before the license or any
                // window loads.
                if (Aktualisierung.BereitesUpdateStarten()) return 0;
                Lizenz.Laden();
                // The app stays alive with all windows closed (tray use) until Shutdown is called
                // explicitly.
                string snapshot = Wert(args, "--snapshot"), vorschau = Wert(args, "--vorschau");
                // A snapshot run ends with its window; StudioFenster.OnClosed leaves that to here.
                var app = new Application { ShutdownMode = snapshot != null ? ShutdownMode.OnLastWindowClose : ShutdownMode.OnExplicitShutdown };
                // Die Studio-Vorschau zeigt Beispieldaten: kein Server, keine Plattformen, nichts wird gespeichert.
                if (vorschau != null) Speicher.Aus = ProbePhase.Aus = true;
                var st = vorschau != null ? new Steuerung(true, vorschau) : new Steuerung(false);
                if (!st.Demo) st.Starten();
                var f = new StudioFenster(st, snapshot, Wert(args, "--reiter") ?? (snapshot != null ? "alle" : null));
                var zeiger = new Thread(delegate ()
                {
                    while (true)
                    {
                        // Auto-reset event: each Set from a second start shows the window once.
                        zeigen.WaitOne();
                        // Marshals to the UI thread; if the dispatcher is gone the loop ends, and
                        // as a background thread it never blocks exit.
                        try { app.Dispatcher.BeginInvoke((Action)f.Zeigen); }
                        catch (Exception) { break; }
                    }
                }) { IsBackground = true };
                zeiger.Start();
                if (!args.Contains("--versteckt")) f.Show();
                else f.TrayHinweis = false;
                // Beim Abmelden und beim Beenden den letzten Stand speichern
                app.SessionEnding += delegate { st.SpeichernJetzt(); };
                // Saves again on process exit as well, covering shutdowns that skip SessionEnding.
                AppDomain.CurrentDomain.ProcessExit += delegate { st.SpeichernJetzt(); };
                app.Run();
                // Runs only after the dispatcher loop ends through an explicit shutdown.
                st.Beenden();
                return 0;
            }
        }

        /// <summary>Erlaubt einem anderen Prozess, sein Fenster in den Vordergrund zu holen.</summary>
        [DllImport("user32.dll")] static extern bool AllowSetForegroundWindow(int pid);

        /// <summary>Setzt die Kennung, unter der Windows Taskleiste und Meldungen dem Programm zuordnet.</summary>
        [DllImport("shell32.dll", PreserveSig = true)]
        static extern int SetCurrentProcessExplicitAppUserModelID(
            [MarshalAs(UnmanagedType.LPWStr)] string AppID);

        static string Wert(string[] a, string name)
        {
            int i = Array.IndexOf(a, name);
            // Null when the option is missing or is the last argument.
            return (i >= 0 && i + 1 < a.Length) ? a[i + 1] : null;
        }

        static double Zahl(string s, double vorgabe)
        {
            double d;
            // Invariant culture, so "1.5" parses the same on every system locale; invalid or
            // missing text yields the default.
            return s != null && double.TryParse(s,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out d)
                ? d : vorgabe;
        }
    }
}

/*
 * Turns OBS volume-meter events for a single input into a level from 0 to 1 and sends it to the
 * overlays as "pegel". Starten attaches the connection handlers once and then calls Anwenden,
 * which turns the level subscription on or off from the settings and the license and pushes a 0
 * when it is off. Each event uses the configured source, or else the mic1 special input, which is
 * looked up once in the background. The loudest channel is converted on a dB scale, and Melden
 * throttles the result before sending it. One lock guards all shared fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ElraVel
{
    /// <summary>
    /// Bildet die Tonstärke eines von OBS überwachten Eingangs als Zahl (0–1) ab und
    /// verteilt sie an die Overlays. Die Pegel kommen als OBS-Ereignis an.
    /// </summary>
    public static class AudioPegel
    {
        /// <summary>
        /// Both factories come from outside; while either is null, Starten, Anwenden and An treat
        /// the feature as off.
        /// </summary>
        public static Func<Einstellungen> Einst;
        public static Func<ObsDienst> Obs;

        /// <summary>
        /// Guards every field below, because event callbacks, the background lookup and callers run
        /// on different threads.
        /// </summary>
        private static readonly object sperre = new object();
        /// <summary>Name des Mikrofon-Eingangs in OBS. null = noch nicht erfragt,
        /// "" = konnte nicht ermittelt werden.</summary>
        private static string mic1;
        private static double letzter;        // zuletzt berechneter Pegel
        /// <summary>
        /// Value and time of the last level actually distributed; Melden throttles against these,
        /// not against letzter.
        /// </summary>
        private static double gesendet;
        private static DateTime letztesSenden;
        /// <summary>
        /// Ensures the event handlers are attached only once, so repeated Starten calls on
        /// reconnect don't report each event twice.
        /// </summary>
        private static bool angebunden;

        public static double Letzter { get { lock (sperre) return letzter; } }
        public static int Meldungen { get { lock (sperre) return meldungen; } } private static int meldungen;
        /// <summary>
        /// True while a background mic1 lookup is pending, so at most one request is queued.
        /// </summary>
        private static bool fragt;

        /// <summary>OBS ist verbunden (oder gerade wieder verbunden).</summary>
        public static void Starten()
        {
            var o = Obs != null ? Obs() : null;
            // In preview mode nothing touches the connection.
            if (o == null || o.Vorschau) return;
            lock (sperre)
            {
                if (!angebunden)
                {
                    angebunden = true;
                    o.Verbindung.EreignisEmpfangen += (typ, d) => { Ereignis(typ, d); };
                    o.Verbindung.Identifiziert += () =>
                    {
                        // A new identification clears the cached name, so mic1 is asked again in
                        // the new session and the subscription is re-applied.
                        lock (sperre) mic1 = null;
                        Anwenden();
                    };
                }
            }
            // Runs on every call, including when the handlers were already attached.
            Anwenden();
        }

        private static bool An
        {
            get
            {
                var e = Einst != null ? Einst() : null;
                // Checked again on every meter event, so turning the feature off stops reports
                // even before the subscription changes.
                return e != null && e.pegel.aktiv && Lizenz.Premium;
            }
        }

        public static void Anwenden()
        {
            var o = Obs != null ? Obs() : null;
            if (o == null || o.Vorschau) return;
            bool an = An;
            DesignWahl.Sicher(() => o.Verbindung.ZusatzAboSetzen(an ? ObsVerbindung.AboPegel : 0).Wait(2000));
            // Forced send, so overlays drop to 0 immediately despite the throttle.
            if (!an && Letzter > 0) Melden(0, true); // Pegel zurück auf 0
        }

        /// <summary>Linearer Mischerwert → 0..1. Je nach Empfindlichkeit gilt -40, -50
        /// oder -60 dB als 0, -5 dB als 1.</summary>
        public static double Umrechnen(double mul, int empfindlichkeit)
        {
            // Sensitivity 1 or less gives -40 dB, 3 or more gives -60 dB, and anything else (2)
            // gives -50 dB.
            double leise = empfindlichkeit <= 1 ? -40 : empfindlichkeit >= 3 ? -60 : -50;
            double laut = -5;
            // Zero, negative and NaN values are caught here before Log10 would return -infinity or
            // NaN.
            if (mul <= 0 || double.IsNaN(mul)) return 0;
            // Example with sensitivity 2: mul 0.1 gives -20 dB, and (-20+50)/45 rounds to 0.667;
            // mul 1 gives 0 dB, which is clamped to 1.
            double db = 20 * Math.Log10(mul);
            return Math.Round(Math.Max(0, Math.Min(1, (db - leise) / (laut - leise))), 3);
        }

        private static string Quelle(ObsDienst o, PegelEinst p)
        {
            if (!string.IsNullOrEmpty(p.quelle)) return p.quelle;
            // Returns the cached name, which is "" after a failed lookup and stays so until the
            // next identification; returns "" while a lookup is pending; otherwise marks a lookup
            // as started.
            lock (sperre)
                if (mic1 != null) return mic1;
                else if (fragt) return "";
                else fragt = true;
            // The blocking request runs off the event thread; a failure or a missing field stores
            // "", so there is no retry before Identifiziert resets mic1.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string n = null;
                try { n = Json.Str(o.Verbindung.Anfrage("GetSpecialInputs").Result, "mic1"); } catch { }
                lock (sperre) { mic1 = n ?? ""; fragt = false; }
            });
            return "";
        }

        private static void Ereignis(string typ, Dictionary<string, object> d)
        {
            if (typ != "InputVolumeMeters" || !An) return;
            var o = Obs(); var p = Einst().pegel;
            string name = Quelle(o, p);
            if (name.Length == 0) return;
            // Takes the first input entry whose inputName matches the chosen source.
            var eintrag = (Json.Hole(d, "inputs") as System.Collections.IEnumerable ?? new object[0])
                .OfType<Dictionary<string, object>>()
                .FirstOrDefault(x => Json.Str(x, "inputName") == name);
            if (eintrag == null) return;
            double laut = 0;
            // Each channel contributes its second value, and the largest one wins; channels with
            // fewer than two values are skipped.
            foreach (var ze in Json.Hole(eintrag, "inputLevelsMul") as System.Collections.IEnumerable ?? new object[0])
            {
                var liste = (ze as System.Collections.IEnumerable ?? new object[0]).Cast<object>().ToList();
                if (liste.Count > 1) laut = Math.Max(laut, Json.Zahl(liste[1]) ?? 0);
            }
            Melden(Umrechnen(laut, p.empfindlichkeit), false);
        }

        private static void Melden(double wert, bool sofort)
        {
            DateTime jetzt;
            lock (sperre)
            {
                // Updated even when the send is skipped, so Letzter always holds the newest
                // computed value.
                letzter = wert;
                jetzt = DateTime.UtcNow;
                if (!sofort)
                {
                    // Sends at most once per 66 ms. Small changes go out at most once a second:
                    // after sending 0.50, a 0.52 arriving 0.2 s later is dropped, 0.55 is sent,
                    // and 0.52 is sent after a full second.
                    if ((jetzt - letztesSenden).TotalMilliseconds < 66) return;
                    if (Math.Abs(wert - gesendet) < 0.03) // kaum verändert:
                        if ((jetzt - letztesSenden).TotalSeconds < 1) return; // höchstens einmal je Sekunde
                }
                letztesSenden = jetzt; gesendet = wert; meldungen++;
            }
            // The level is distributed outside the lock.
            var z = Zentrale.Server;
            if (z != null) z.Verteilen("pegel", new Dictionary<string, object> { { "wert", wert } });
        }
    }
}

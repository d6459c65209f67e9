/*
 * Announces Twitch ad breaks and reacts to breaks that have started. A timer polls the Helix ads
 * endpoint and sends a "bald" message over Zentrale once per upcoming start time. Begonnen records
 * a running break, arms a one-shot timer and optionally switches OBS to the pause scene. When the
 * timer fires, Vorbei sends "vorbei" and switches back to the scene remembered at the start. All
 * timers and the shared break and scene state are guarded by sperre.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;

namespace ElraVel
{
    /// <summary>Twitch-Werbepausen ankündigen.</summary>
    public static class Werbung
    {
        public const string Scope = "channel:read:ads";
        private static readonly object sperre = new object();
        /// <summary>
        /// Supplies the current settings on each use; while it is unset, polling and Begonnen do
        /// nothing.
        /// </summary>
        public static Func<Einstellungen> Einst;
        private static System.Threading.Timer abfrage, endeTimer;
        private static DateTimeOffset? angekuendigt;
        private static DateTimeOffset? laeuftBis;
        private static double laeuftDauer;
        private static string vorherSzene;

        public static void Starten()
        {
            lock (sperre) {
                // Creating the timer only when none exists makes repeated calls harmless. The
                // first poll comes after 20 seconds, then one every 60 seconds until Takt changes
                // the period.
                if (abfrage == null) abfrage = new System.Threading.Timer(_ => Abfragen(), null, 20000, 60000);
            }
        }
        public static void Stoppen()
        {
            // After this call Takt finds no timer and does nothing, so a poll still in flight
            // cannot restart polling.
            lock (sperre) { if (abfrage != null) { abfrage.Dispose(); abfrage = null; } }
        }
        /// <summary>Läuft gerade eine vom Streamer gestartete Werbepause? Für den Dock.</summary>
        public static Dictionary<string, object> Zustand()
        {
            lock (sperre) {
                // Reports only a break recorded by Begonnen whose end is still in the future; an
                // expired one yields null even before Vorbei has run.
                if (laeuftBis == null || laeuftBis.Value <= DateTimeOffset.Now) return null;
                return new Dictionary<string, object> { { "phase", "laeuft" }, { "endetUm", Json.Zeit(laeuftBis.Value) },
                    { "dauerSek", laeuftDauer }, { "automatisch", false } };
            }
        }

        /// <summary>
        /// Because this is async void, every exception, including those from the await, is caught
        /// and logged here, so it cannot escape to the timer thread.
        /// </summary>
        private static async void Abfragen()
        {
            try {
                var e = Einst != null ? Einst() : null;
                var konto = TwitchKonto.Konto;
                // Polling is skipped without Pro, with the feature off, or with no positive
                // warning time.
                if (e == null || !Lizenz.Premium || !e.werbung.aktiv || e.werbung.vorwarnungSek <= 0) return;
                // The Helix call needs a signed-in account that was granted the ads scope.
                if (!TwitchKonto.Verfuegbar || !konto.Angemeldet || !konto.ErteilteScopes.Contains(Scope)) return;
                var r = await konto.Helix(HttpMethod.Get, "/channels/ads?broadcaster_id=" + konto.BenutzerId, null);
                if (r.Key != 200) return;
                var liste = Json.Hole(r.Value, "data") as System.Collections.IEnumerable ?? new object[0];
                var eintrag = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OfType<Dictionary<string, object>>(liste));
                if (eintrag == null) return;
                DateTimeOffset? beginn = Zeitpunkt(Json.Hole(eintrag, "next_ad_at"));
                double dauer = Json.Zahl(Json.Hole(eintrag, "duration")) ?? 0;
                // An unreadable or missing next_ad_at means no break is scheduled, so polling
                // returns to the slow 60-second period.
                if (beginn == null) { Takt(60000); return; }
                double rest = (beginn.Value - DateTimeOffset.Now).TotalSeconds;
                // Within 5 minutes of the break, polling tightens to every 15 seconds so the
                // announcement window is not missed.
                Takt(rest < 300 ? 15000 : 60000);
                lock (sperre) {
                    // Announces only when more than 3 seconds and at most vorwarnungSek + 20
                    // seconds remain. With a 60-second warning, a break 75 s away is announced,
                    // while one 90 s away waits for a later poll. Remembering the start time
                    // prevents a second announcement for the same break.
                    if (rest <= 3 || rest > e.werbung.vorwarnungSek + 20 || angekuendigt == beginn) return;
                    angekuendigt = beginn;
                }
                Zentrale.Senden("werbung", new Dictionary<string, object> { { "phase", "bald" },
                    { "beginntUm", Json.Zeit(beginn.Value) }, { "dauerSek", dauer } });
            } catch (Exception ex) { Protokoll.Schreibe("Werbung abfragen: " + Anbindung.Kurz(ex)); }
        }
        private static void Takt(int ms) { lock (sperre) { if (abfrage != null) abfrage.Change(ms, ms); } }

        /// <summary>"2026-07-10T12:34:56Z" oder eine Unix-Zeit, je nachdem was Twitch liefert.</summary>
        public static DateTimeOffset? Zeitpunkt(object o)
        {
            double? zahl = Json.Zahl(o);
            // A positive number is taken as Unix seconds and converted to local time; zero or a
            // negative value falls through to string parsing.
            if (zahl != null && zahl > 0) return DateTimeOffset.FromUnixTimeSeconds((long)zahl.Value).ToLocalTime();
            string s = o as string;
            DateTimeOffset z;
            // Text is parsed with the invariant culture, so ISO timestamps read the same under any
            // system locale; anything else gives null.
            if (!string.IsNullOrEmpty(s) && DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out z)) return z;
            return null;
        }

        /// <summary>Eine Werbepause hat begonnen: den Dock benachrichtigen und auf Wunsch in die Pause-Szene wechseln.</summary>
        public static void Begonnen(double dauerSek, bool automatisch, bool szeneWechseln)
        {
            var e = Einst != null ? Einst() : null;
            if (!Lizenz.Premium || e == null || !e.werbung.aktiv) return;
            // Clamps the duration to 5–600 seconds. For example, 900 becomes 600 and 2 becomes 5,
            // and the clamped value is what the dock receives.
            dauerSek = Math.Max(5, Math.Min(600, dauerSek));
            DateTimeOffset ende = DateTimeOffset.Now.AddSeconds(dauerSek);
            lock (sperre) {
                laeuftBis = ende;
                laeuftDauer = dauerSek;
                // A new break replaces any pending end timer, so only the latest break triggers
                // Vorbei.
                if (endeTimer != null) endeTimer.Dispose();
                endeTimer = new System.Threading.Timer(_ => Vorbei(), null, (int)(dauerSek * 1000), Timeout.Infinite);
            }
            Zentrale.Senden("werbung", new Dictionary<string, object> { { "phase", "laeuft" }, { "endetUm", Json.Zeit(ende) },
                { "dauerSek", dauerSek }, { "automatisch", automatisch } });
            // The switch happens only when both the caller and the settings ask for it.
            if (szeneWechseln && e.werbung.szeneWechseln) SzeneWechseln(true);
        }
        private static void Vorbei()
        {
            // Clears the running break and the timer before notifying, so Zustand returns null
            // once "vorbei" has gone out.
            lock (sperre) { laeuftBis = null; if (endeTimer != null) { endeTimer.Dispose(); endeTimer = null; } }
            Zentrale.Senden("werbung", new Dictionary<string, object> { { "phase", "vorbei" } });
            SzeneWechseln(false);
        }
        private static async void SzeneWechseln(bool hin)
        {
            try {
                var st = ObsSteuerpult.St;
                if (st == null || st.Obs == null || !st.Obs.Verbunden) return;
                var szene = ObsPlan.SzeneMitName(st.Obs.ProgrammSzene);
                if (hin) {
                    // Leaves the scene alone when the current scene is unknown or is already
                    // pause, offline or ende, so no previous scene is recorded for those.
                    if (szene == null || szene.Id == "pause" || szene.Id == "offline" || szene.Id == "ende") return;
                    lock (sperre) vorherSzene = szene.Id;
                    await st.Obs.SzeneWechseln("pause", true);
                } else {
                    string zurueck;
                    // The remembered scene is taken and cleared together, so it is used at most
                    // once.
                    lock (sperre) { zurueck = vorherSzene; vorherSzene = null; }
                    // Returns only when OBS is still showing the pause scene, so a scene the
                    // streamer chose during the break is kept. Without a recorded scene, which is
                    // also the case after a break started without a switch, nothing happens.
                    if (zurueck != null && szene != null && szene.Id == "pause") await st.Obs.SzeneWechseln(zurueck, true);
                }
            } catch (Exception ex) { Protokoll.Schreibe("Werbung: Szenenwechsel " + Anbindung.Kurz(ex)); }
        }
    }
}

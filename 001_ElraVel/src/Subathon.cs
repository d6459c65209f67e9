/*
 * Keeps a subathon countdown as a target end time instead of a tick count. While the timer runs,
 * remaining seconds are computed as endetUm minus Jetzt; while it is paused, endetUm is null and
 * restSek holds the frozen remainder. The control methods change state under sperre and then call
 * Aenderung, which writes timer.json and broadcasts Objekt. Alert converts an event into seconds
 * through Sekunden, using the settings from Einst, and adds them with Plus, which caps the total
 * time granted via gesamtSek.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ElraVel
{
    /// <summary>
    /// Subathon-Timer.
    ///
    /// Der Timer ist eine Serversache: Er läuft weiter, wenn niemand zuschaut, und liegt in timer.json
    /// (übersteht den Neustart). Gerechnet wird mit dem Zielzeitpunkt nach der Systemzeit.
    ///
    /// Wichtig: Das Muster „restMs-- pro Sekunde" würde driften – wenn eine Sekunde wegfällt, stimmt die
    /// Zeit nicht mehr. Deshalb wird immer aus der Zeit gerechnet, nie aus Zählschritten.
    ///
    /// Thread-Regeln wie der Rest des Servers: Zustand nur unter sperre.
    /// </summary>
    public static class Subathon
    {
        /// <summary>
        /// Settings supplier; when it is null, Umschalten starts with 60 minutes, Plus applies no
        /// cap and Alert does nothing.
        /// </summary>
        public static Func<Einstellungen> Einst;
        public static Func<DateTimeOffset> Jetzt = () => DateTimeOffset.Now;

        private static readonly object sperre = new object();

        private static bool laeuft, pausiert;
        private static DateTimeOffset? endetUm;
        private static DateTimeOffset? startUm;
        /// <summary>
        /// Meaningful only while paused; Starten sets it to 0.
        /// </summary>
        private static double restSek;
        /// <summary>
        /// The starting duration plus every change actually applied; Plus checks the hour cap
        /// against it.
        /// </summary>
        private static double gesamtSek;
        /// <summary>
        /// Objekt hands out a copy, so callers cannot change the stored entry.
        /// </summary>
        private static Dictionary<string, object> zuletzt;   // letztes Alert (nur Anzeige im Panel)

        private static string Datei
        {
            get { return Path.Combine(Speicher.Ordner, "timer.json"); }
        }

        public static bool Laeuft { get { lock (sperre) { return laeuft; } } }
        public static bool Pausiert { get { lock (sperre) { return pausiert; } } }

        /// <summary>Noch verbleibende Sekunden (während der Pause eingefroren).</summary>
        public static double Rest
        {
            get
            {
                lock (sperre)
                {
                    if (!laeuft) return 0;
                    if (pausiert) return restSek;
                    // The value is clamped at 0, so an expired timer reports 0 while laeuft stays
                    // true.
                    return endetUm.HasValue ? Math.Max(0, (endetUm.Value - Jetzt()).TotalSeconds) : 0;
                }
            }
        }

        public static Dictionary<string, object> Objekt()
        {
            lock (sperre)
            {
                // Remaining time is computed once, so every field of the snapshot agrees with
                // every other.
                double rest = !laeuft ? 0 : pausiert ? restSek
                    : endetUm.HasValue ? Math.Max(0, (endetUm.Value - Jetzt()).TotalSeconds) : 0;
                return new Dictionary<string, object>
                {
                    { "laeuft", laeuft },
                    { "pausiert", pausiert },
                    { "abgelaufen", laeuft && !pausiert && rest <= 0 },
                    { "endetUm", laeuft && !pausiert && endetUm.HasValue ? Json.Zeit(endetUm.Value) : null },
                    { "restSek", Math.Round(rest) },
                    { "startUm", startUm.HasValue ? Json.Zeit(startUm.Value) : null },
                    { "gesamtSek", Math.Round(gesamtSek) },
                    { "zuletzt", zuletzt == null ? null : new Dictionary<string, object>(zuletzt) },
                    { "jetzt", Json.Zeit(Jetzt()) },
                };
            }
        }

        // ---------- Rechnen ----------

        /// <summary>Was ein Alert dem Timer verdient (Sekunden), nach den Einstellungen. 0 = zählt nicht.</summary>
        public static double Sekunden(SubathonEinst r, Dictionary<string, object> a)
        {
            if (r == null || a == null) return 0;
            double menge = Math.Max(0, Json.Zahl(Json.Hole(a, "menge")) ?? 0);
            switch (Json.Str(a, "art"))
            {
                case "follow": return r.follow;
                case "sub": case "resub": case "mitglied": return r.sub;
                // Gifted subs earn the sub time per gift, at least one, e.g. sub 30 and menge 5
                // give 150.
                case "geschenk": return r.sub * Math.Max(1, Math.Round(menge));
                // Rate per 100 bits, e.g. bits100 = 60 and 250 bits give 150 seconds.
                case "bits": return Math.Round(r.bits100 * menge / 100);
                // The rate applies per unit of amount, and the currency is not taken into account.
                case "superchat": case "spende": return Math.Round(r.spende1 * menge);
                case "geschenk-tiktok": return Math.Round(r.tiktok100 * (Ereignis.Grenzwert(Json.Hole(a, "diamanten")) ?? 0) / 100);
                case "raid": return r.raid;
                default: return 0;
            }
        }

        // ---------- Steuerung ----------

        public static void Starten(int minuten)
        {
            // Clamped to 1..1440 minutes, so 0 starts a one-minute timer.
            minuten = Math.Max(1, Math.Min(1440, minuten));
            lock (sperre)
            {
                var jetzt = Jetzt();
                laeuft = true;
                pausiert = false;
                startUm = jetzt;
                endetUm = jetzt.AddMinutes(minuten);
                restSek = 0;
                // A restart resets the total, which begins at the starting duration.
                gesamtSek = minuten * 60;
                zuletzt = null;
            }
            Aenderung();
        }

        public static void Pausieren()
        {
            lock (sperre)
            {
                if (!laeuft || pausiert) return;
                // Freezes the remainder, and clearing endetUm marks the paused state.
                restSek = endetUm.HasValue ? Math.Max(0, (endetUm.Value - Jetzt()).TotalSeconds) : 0;
                pausiert = true;
                endetUm = null;                       // Rest eingefroren
            }
            Aenderung();
        }

        public static void Fortsetzen()
        {
            lock (sperre)
            {
                if (!laeuft || !pausiert) return;
                // The new end is computed from now, so time spent paused is not counted.
                endetUm = Jetzt().AddSeconds(restSek);
                pausiert = false;
            }
            Aenderung();
        }

        /// <summary>Was der Einblend-Knopf tut: nichts läuft → neu starten; pausiert → fortsetzen; sonst pausieren.</summary>
        public static void Umschalten()
        {
            bool l, p;
            // The state is read under the lock, but the action runs outside it; the called methods
            // check again, so a change in between turns Pausieren or Fortsetzen into a no-op.
            lock (sperre) { l = laeuft; p = pausiert; }
            if (!l)
            {
                Starten(Einst != null ? Einst().subathon.startMinuten : 60);
                return;
            }
            if (p) Fortsetzen(); else Pausieren();
        }

        public static void Beenden()
        {
            lock (sperre)
            {
                laeuft = false;
                pausiert = false;
                endetUm = null;
                startUm = null;
                restSek = 0;
                gesamtSek = 0;
                zuletzt = null;
            }
            Aenderung();
        }

        /// <summary>
        /// Zeit dazurechnen (positiv) oder wegnehmen (negativ).
        /// Gibt die tatsächlich gelungene Änderung in Sekunden zurück – negativ nie unter null,
        /// positiv nie über das Maximum.
        /// </summary>
        public static double Plus(double sek, string name, string art)
        {
            // Zero, NaN and infinity are rejected before any state is read.
            if (sek == 0 || double.IsNaN(sek) || double.IsInfinity(sek)) return 0;
            // A value of 0, or missing settings, means no cap.
            int maxStd = Einst != null ? Einst().subathon.maxStunden : 0;

            lock (sperre)
            {
                if (!laeuft) return 0;

                if (sek > 0 && maxStd > 0)
                    sek = Math.Max(0, Math.Min(sek, maxStd * 3600.0 - gesamtSek));
                if (sek == 0) return 0;

                double rest = pausiert ? restSek
                    : endetUm.HasValue ? Math.Max(0, (endetUm.Value - Jetzt()).TotalSeconds) : 0;
                double neu = Math.Max(0, rest + sek);
                // Removals stop at zero, e.g. rest 20 and sek -50 give neu 0, and the method
                // returns -20.
                sek = neu - rest;

                if (pausiert) restSek = neu;
                else endetUm = Jetzt().AddSeconds(neu);

                // The total moves by the change actually applied, so removing time frees room
                // under the cap again.
                gesamtSek = Math.Max(0, gesamtSek + sek);
                zuletzt = new Dictionary<string, object>
                {
                    { "sek", Math.Round(sek) },
                    { "name", name ?? "" },
                    { "art", art ?? "" },
                };
            }
            Aenderung();
            return sek;
        }

        /// <summary>Ein Ereignis zählt (nur Premium, nur bei laufendem Timer).</summary>
        public static void Alert(Dictionary<string, object> a)
        {
            // Laeuft is checked here without holding the lock; Plus checks it again under the
            // lock.
            if (!Lizenz.Premium || Einst == null || !Laeuft) return;
            double s = Sekunden(Einst().subathon, a);
            if (s > 0) Plus(s, Json.Str(a, "name"), Json.Str(a, "art"));
        }

        // ---------- Speichern ----------

        private static void Aenderung()
        {
            // Every change saves and broadcasts at once, with no delay.
            Speichern();
            Zentrale.Senden("timer", Objekt());
        }

        public static void Laden()
        {
            try
            {
                if (Speicher.Aus || !File.Exists(Datei)) return;
                var d = Json.Objekt(File.ReadAllText(Datei, Encoding.UTF8));
                lock (sperre)
                {
                    // A missing or non-boolean flag counts as false.
                    laeuft = Json.Hole(d, "laeuft") as bool? == true;
                    pausiert = Json.Hole(d, "pausiert") as bool? == true;
                    endetUm = Zeit(Json.Str(d, "endetUm"));
                    startUm = Zeit(Json.Str(d, "startUm"));
                    // Stored numbers are clamped to 0..1e8, and missing values become 0.
                    restSek = Math.Max(0, Math.Min(1e8, Json.Zahl(Json.Hole(d, "restSek")) ?? 0));
                    gesamtSek = Math.Max(0, Math.Min(1e8, Json.Zahl(Json.Hole(d, "gesamtSek")) ?? 0));
                    // ein laufender Timer ohne Ziel ist kaputt – lieber anhalten
                    if (laeuft && !pausiert && !endetUm.HasValue) laeuft = false;
                }
            }
            catch (Exception e) { Protokoll.Schreibe("Timer laden: " + e.Message); }
        }

        private static void Speichern()
        {
            if (Speicher.Aus) return;
            try
            {
                Directory.CreateDirectory(Speicher.Ordner);
                Dictionary<string, object> d;
                lock (sperre)
                {
                    d = new Dictionary<string, object>
                    {
                        { "laeuft", laeuft },
                        { "pausiert", pausiert },
                        { "endetUm", endetUm.HasValue ? Json.Zeit(endetUm.Value) : null },
                        { "startUm", startUm.HasValue ? Json.Zeit(startUm.Value) : null },
                        { "restSek", restSek },
                        { "gesamtSek", gesamtSek },
                    };
                }
                File.WriteAllText(Datei, Json.Text(d), new UTF8Encoding(false));
            }
            catch (Exception e) { Protokoll.Schreibe("Timer speichern: " + e.Message); }
        }

        private static DateTimeOffset? Zeit(string s)
        {
            DateTimeOffset d;
            // Null or unparsable text yields null, which makes Laden stop a timer that is running.
            return s != null && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? (DateTimeOffset?)d : null;
        }
    }
}

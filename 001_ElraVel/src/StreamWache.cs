/*
 * Keeps one shared list of warnings built from OBS state: a muted microphone, too long a stay in a
 * start or pause scene, a raid during a pause, and a traffic light for dropped frames. Starten
 * subscribes to OBS events once and starts a one-second timer. Each Takt polls the mute state
 * every 30 s and the statistics every 2 s while live, then calls Pruefen, which rebuilds the list.
 * Events and Raid also call Pruefen directly. All shared fields are guarded by sperre, and
 * Geaendert fires when the ids or levels of the warnings change. Quittieren hides a warning until
 * its cause goes away.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace ElraVel {
    // Die Wächter-Zentrale: eine Liste von Warnungen, die jede Oberfläche
    // anzeigen kann, ohne selbst bei OBS nachzufragen.

    public class Warnung {
        /// <summary>
        /// The id is the key for Quittieren, for the change signature and for carrying over the
        /// start time of the "netz" warning.
        /// </summary>
        public string id;              // mikro, szene, raid, netz
        public string stufe;           // rot oder gelb
        public string text;
        public DateTimeOffset seit;

        public Dictionary<string, object> Objekt() {
            // Measured with the replaceable Jetzt clock and clamped at 0, so a start time in the
            // future reports 0 seconds.
            TimeSpan lang = StreamWache.Jetzt() - seit;
            return new Dictionary<string, object> {
                { "id",      id },
                { "stufe",   stufe },
                { "text",    text },
                { "seit",    seit.ToString("o") },
                { "sekunden", (int)Math.Max(0, lang.TotalSeconds) }
            };
        }
    }

    public static class StreamWache {

        // RaidSek  – wie lange nach einem Raid-Bericht die Warnung steht.
        // FensterSek – der Abschnitt, aus dem die Ampel ihre Zahlen zieht.
        public const int RaidSek = 120;
        /// <summary>
        /// Samples older than this, counted back from the newest, are dropped before rates are
        /// computed.
        /// </summary>
        public const int FensterSek = 60;

        // Der Wächter erfährt die OBS-Anbindung nicht beim Start, sondern
        // ruft sie bei jedem Gebrauch neu ab.
        public static Func<ObsDienst> Obs = null;

        /// <summary>
        /// Every warning timestamp comes from this clock, while the poll intervals are measured
        /// with DateTime.UtcNow.
        /// </summary>
        public static Func<DateTimeOffset> Jetzt = () => DateTimeOffset.Now;

        private static readonly object sperre = new object();

        /// <summary>
        /// Raised by Melden outside the lock, with no arguments; subscribers read the new state
        /// through Warnungen or Objekt.
        /// </summary>
        public static event Action Geaendert;

        // ---------------------------------------------------------------
        //  Start und Stopp aus dem Haupt-Programm
        // ---------------------------------------------------------------

        private static Timer takt;
        /// <summary>
        /// A 0/1 flag swapped with Interlocked, so a tick that starts while the previous one is
        /// still running returns at once.
        /// </summary>
        private static int laeuft;
        /// <summary>
        /// The service whose events were subscribed; once it is set, later Starten calls skip
        /// subscribing, so each handler is added only once.
        /// </summary>
        private static ObsDienst angebunden;

        // Der Mikro-Wächter blickt nicht in jedem Atemzug hinter OBS.
        private static string mikro;
        private static bool stumm;
        private static DateTimeOffset? stummSeit;
        /// <summary>
        /// Time of the last mute poll; setting it to DateTime.MinValue forces a fresh poll on the
        /// next tick.
        /// </summary>
        private static DateTime mikroAbfrage;

        private static DateTimeOffset? szeneSeit;
        private static string szene;

        private static DateTimeOffset? raidUm;
        private static string raidName;
        private static double raidMenge;

        /// <summary>
        /// Returns without effect when there is no service or it is in preview; repeated calls add
        /// neither handlers nor a second timer.
        /// </summary>
        public static void Starten() {
            ObsDienst o = Obs == null ? null : Obs();
            // In der Vorschau soll kein Wächter anschlagen.
            if (o == null || o.Vorschau) return;

            lock (sperre) {
                if (angebunden == null) {
                    angebunden = o;
                    o.Verbindung.EreignisEmpfangen += ObsEreignis;
                    // Nach jeder neuen Anbindung einmal frisch nachfragen.
                    o.Verbindung.Identifiziert += delegate() {
                        // Clearing the microphone and its mute start makes the next tick look the
                        // input up again.
                        lock (sperre) { mikro = null; stummSeit = null; }
                        mikroAbfrage = DateTime.MinValue;
                    };
                    o.SzeneGewechselt += SzeneGewechselt;
                }
                // The first tick comes after one second, then one every second.
                if (takt == null) takt = new Timer(_ => Takt(), null, 1000, 1000);
            }
        }

        /// <summary>
        /// Only the timer is disposed; event handlers and angebunden stay, so a later Starten just
        /// creates a new timer.
        /// </summary>
        public static void Stoppen() {
            lock (sperre) {
                if (takt != null) { takt.Dispose(); takt = null; }
            }
        }

        private static ObsEinst Einst {
            get {
                ObsDienst o = Obs == null ? null : Obs();
                // Without a service, a fresh default ObsEinst is returned.
                return o == null ? new ObsEinst() : o.Einst;
            }
        }

        // ---------------------------------------------------------------
        //  Ereignisse: Stumm-Taste und Szenenwechsel
        // ---------------------------------------------------------------

        private static void ObsEreignis(string typ, Dictionary<string, object> d) {
            if (typ == "InputMuteStateChanged") {
                string name = Json.Str(d, "inputName");
                // A missing or non-boolean inputMuted counts as unmuted; reports for inputs other
                // than the watched microphone are ignored.
                bool m = Json.Hole(d, "inputMuted") as bool? ?? false;
                lock (sperre) {
                    if (name != null && name == mikro) StummSetzen(m);
                }
                Pruefen();
            }
            else if (typ == "InputNameChanged" || typ == "InputRemoved" || typ == "InputCreated") {
                // Beim nächsten Takt das Mikro neu nachschlagen.
                mikroAbfrage = DateTime.MinValue;
            }
        }

        private static void StummSetzen(bool m) {
            // stummSeit is set only on the change from unmuted to muted, so repeated "muted"
            // reports keep the first start time.
            if (m && !stumm) stummSeit = Jetzt();
            if (!m) stummSeit = null;
            stumm = m;
        }

        private static void SzeneGewechselt(string name) {
            lock (sperre) {
                szene = name;
                // A scene change restarts the stay timer that the scene warning measures.
                szeneSeit = Jetzt();
                // Außerhalb einer Pausenszene ist der Raid-Hinweis erledigt.
                if (!PausenSzene(name, true)) raidUm = null;
            }
            Pruefen();
        }

        // Als Pause gelten Start- und Pausenszene, auf Wunsch auch Ende und
        // Offline.
        public static bool PausenSzene(string name, bool mitEnde) {
            // An unknown scene name yields false. The raid check passes mitEnde true, while the
            // scene warning passes false and so covers only start and pause.
            ObsSzene sz = ObsPlan.SzeneMitName(name);
            if (sz == null) return false;
            return sz.Id == "start" || sz.Id == "pause"
                || (mitEnde && (sz.Id == "ende" || sz.Id == "offline"));
        }

        // ---------------------------------------------------------------
        //  Raid während einer Pause
        // ---------------------------------------------------------------

        public static void Raid(Dictionary<string, object> alert) {
            ObsDienst o = Obs == null ? null : Obs();
            // A raid is recorded only when the raid watch is on, the stream is live and the
            // program scene counts as a pause, ende and offline included.
            if (o == null || !Einst.wacheRaid || !o.Live || !PausenSzene(o.ProgrammSzene, true)) return;
            lock (sperre) {
                raidUm = Jetzt();
                raidName = Json.Str(alert, "name") ?? "";
                raidMenge = Json.Zahl(Json.Hole(alert, "menge")) ?? 0;
                // A new raid clears an earlier dismissal, so it shows even if the last raid
                // warning was dismissed.
                quittiert.Remove("raid");
            }
            Pruefen();
        }

        // ---------------------------------------------------------------
        //  Der Takt, der die Wächter prüft
        // ---------------------------------------------------------------

        private static void Takt() {
            // If the flag was already 1, another tick is still working and this one does nothing.
            if (Interlocked.Exchange(ref laeuft, 1) == 1) return;
            try {
                ObsDienst o = Obs == null ? null : Obs();
                // Without a service or a ready connection, every warning and health value is
                // cleared.
                if (o == null || !o.Verbindung.Bereit) { Leeren(); return; }
                ObsEinst e = o.Einst;

                if (e.wacheMikro && (DateTime.UtcNow - mikroAbfrage).TotalSeconds >= 30)
                    MikroHolen(o, e);

                if (o.Live && e.wacheGesundheit
                        && (DateTime.UtcNow - statsAbfrage).TotalSeconds >= 2)
                    StatsHolen(o);

                if (!o.Live) {
                    // Der Verlauf gehört zur aktuellen Übertragung; ein neuer
                    // Start soll nicht die Ampel der letzten übernehmen.
                    lock (sperre) { proben.Clear(); gesundheit = null; }
                }
                Pruefen();
            } catch (Exception ex) {
                // Exceptions are logged so the timer keeps running; the finally block always
                // releases the flag.
                Protokoll.Schreibe("Stream-Wächter: " + Anbindung.Kurz(ex));
            } finally {
                Interlocked.Exchange(ref laeuft, 0);
            }
        }

        private static void Leeren() {
            bool war;
            lock (sperre) {
                war = warnungen.Count > 0 || gesundheit != null;
                // A new list instance is assigned; Melden is called only if there was something to
                // clear.
                warnungen = new List<Warnung>();
                gesundheit = null;
                proben.Clear();
            }
            if (war) Melden();
        }

        // ---------------------------------------------------------------
        //  Der Mikro-Wächter
        // ---------------------------------------------------------------

        private static void MikroHolen(ObsDienst o, ObsEinst e) {
            // The timestamp is set before the requests, so a failing poll is not retried for 30 s.
            mikroAbfrage = DateTime.UtcNow;
            string name = e.wacheMikroName;
            if (string.IsNullOrEmpty(name)) {
                try {
                    // Without a configured name, the input OBS reports as "mic1" is used. The
                    // .Result calls block the timer thread until OBS answers.
                    name = Json.Str(o.Verbindung.Anfrage("GetSpecialInputs").Result, "mic1");
                } catch (Exception) {
                    name = null;
                }
            }
            bool? m = null;
            if (!string.IsNullOrEmpty(name)) {
                try {
                    m = Json.Hole(o.Verbindung.Anfrage("GetInputMute",
                            new Dictionary<string, object> { { "inputName", name } }).Result,
                        "inputMuted") as bool?;
                } catch (Exception) {
                    m = null;
                }
            }
            lock (sperre) {
                // If no mute state could be read, the microphone is forgotten, which suppresses
                // the microphone warning.
                if (m == null) {
                    mikro = null;
                    stumm = false;
                    stummSeit = null;
                    return;
                }
                // A different microphone resets the mute history, so its stummSeit starts fresh in
                // StummSetzen.
                if (mikro != name) {
                    mikro = name;
                    stumm = false;
                    stummSeit = null;
                }
                StummSetzen(m.Value);
            }
        }

        // ---------------------------------------------------------------
        //  Die Ampel der Stream-Gesundheit
        // ---------------------------------------------------------------

        private class Probe {
            public DateTimeOffset zeit;
            public double netzSkip, netzGesamt;
            public double kodSkip, kodGesamt;
            public double renderSkip, renderGesamt;
        }

        private static readonly List<Probe> proben = new List<Probe>();
        private static Dictionary<string, object> gesundheit;
        private static DateTime statsAbfrage;

        private static void StatsHolen(ObsDienst o) {
            statsAbfrage = DateTime.UtcNow;
            Dictionary<string, object> stats;
            try {
                stats = o.Verbindung.Anfrage("GetStats").Result;
            } catch (Exception) {
                return;
            }
            Dictionary<string, object> status = o.StreamStatus;
            // Without a stream status, no sample is taken and the previous health value stays.
            if (status == null) return;

            Probe p = new Probe {
                zeit = Jetzt(),
                netzSkip = Json.Zahl(Json.Hole(status, "outputSkippedFrames")) ?? 0,
                netzGesamt = Json.Zahl(Json.Hole(status, "outputTotalFrames")) ?? 0,
                kodSkip = Json.Zahl(Json.Hole(stats, "outputSkippedFrames")) ?? 0,
                kodGesamt = Json.Zahl(Json.Hole(stats, "outputTotalFrames")) ?? 0,
                renderSkip = Json.Zahl(Json.Hole(stats, "renderSkippedFrames")) ?? 0,
                renderGesamt = Json.Zahl(Json.Hole(stats, "renderTotalFrames")) ?? 0
            };

            lock (sperre) {
                // Fallen die Zähler zurück, hat OBS neu begonnen.
                Probe letzte = proben.LastOrDefault();
                // If any total falls below the last sample, the history is dropped so the
                // differences never span a restart.
                if (letzte != null && (p.netzGesamt < letzte.netzGesamt
                        || p.kodGesamt < letzte.kodGesamt || p.renderGesamt < letzte.renderGesamt))
                    proben.Clear();
                proben.Add(p);
                // After trimming, the first sample is the oldest within 60 s. With only one sample
                // both ends are equal, all rates are 0, and the light can turn non-green only
                // through reconnecting or congestion.
                proben.RemoveAll(x => (p.zeit - x.zeit).TotalSeconds > FensterSek);
                Probe erste = proben.First();
                double stau = Json.Zahl(Json.Hole(status, "outputCongestion")) ?? 0;
                bool verbindet = Json.Hole(status, "outputReconnecting") as bool? ?? false;
                gesundheit = Bewerten(erste, p, stau, verbindet,
                    Json.Zahl(Json.Hole(stats, "cpuUsage")), Json.Zahl(Json.Hole(stats, "activeFps")));
            }
        }

        private static double Anteil(double skip, double gesamt) {
            // Percent of skipped frames, clamped to 0–100 and rounded to two places; a total of
            // zero or less gives 0. Example: 30 skipped of 1200 gives 2.5.
            return gesamt <= 0 ? 0 : Math.Round(Math.Max(0, Math.Min(100, skip * 100 / gesamt)), 2);
        }

        private static Dictionary<string, object> Bewerten(Probe a, Probe b, double stau,
                bool verbindet, double? cpu, double? fps) {
            double netz = Anteil(b.netzSkip - a.netzSkip, b.netzGesamt - a.netzGesamt);
            double kod = Anteil(b.kodSkip - a.kodSkip, b.kodGesamt - a.kodGesamt);
            double darst = Anteil(b.renderSkip - a.renderSkip, b.renderGesamt - a.renderGesamt);
            double schlimmst = Math.Max(netz, Math.Max(kod, darst));
            // Red when reconnecting or the worst rate is above 5 %; yellow above 1 % or when
            // congestion exceeds 0.5; otherwise green. Example: the worst rate of 2.5 gives
            // yellow.
            string ampel = verbindet || schlimmst > 5 ? "rot"
                         : schlimmst > 1 || stau > 0.5 ? "gelb" : "gruen";
            return new Dictionary<string, object> {
                { "ampel", ampel },
                { "netz", netz },
                { "kodierer", kod },
                { "render", darst },
                { "stau", Math.Round(stau, 2) },
                { "verbindet", verbindet },
                { "cpu", cpu == null ? null : (object)Math.Round(cpu.Value, 1) },
                { "fps", fps == null ? null : (object)Math.Round(fps.Value, 1) },
                { "fensterSek", (int)Math.Round((b.zeit - a.zeit).TotalSeconds) }
            };
        }

        // ---------------------------------------------------------------
        //  Prüfung und Liste
        // ---------------------------------------------------------------

        private static List<Warnung> warnungen = new List<Warnung>();
        /// <summary>
        /// Ids the user dismissed; they stay hidden only while a warning with the same id keeps
        /// being produced.
        /// </summary>
        private static readonly HashSet<string> quittiert = new HashSet<string>();

        /// <summary>
        /// Live state and program scene are read before the lock, the new list is built under it,
        /// and Melden runs after it is released.
        /// </summary>
        public static void Pruefen() {
            ObsDienst o = Obs == null ? null : Obs();
            if (o == null) return;
            ObsEinst e = o.Einst;
            DateTimeOffset jetzt = Jetzt();
            var neu = new List<Warnung>();
            bool live = o.Live;
            string szeneAkt = o.ProgrammSzene;
            List<Warnung> alt;

            lock (sperre) {
                alt = warnungen;

                if (live && e.wacheMikro && mikro != null && stumm && stummSeit != null) {
                    TimeSpan lang = jetzt - stummSeit.Value;
                    // Fires once the microphone has been muted for at least wacheMikroSek seconds
                    // while live.
                    if (lang.TotalSeconds >= e.wacheMikroSek)
                        neu.Add(new Warnung { id = "mikro", stufe = "rot",
                            seit = stummSeit.Value,
                            text = Sprache.T("Mikro „{0}“ ist stumm – seit {1}",
                                mikro, Dauer(jetzt - stummSeit.Value)) });
                }

                // Syncs a scene change that came without an event, and restarts the stay timer for
                // it.
                if (szene != szeneAkt) { szene = szeneAkt; szeneSeit = jetzt; }
                if (live && e.wacheSzene && szeneSeit != null && PausenSzene(szeneAkt, false)) {
                    TimeSpan lang = jetzt - szeneSeit.Value;
                    if (lang.TotalMinutes >= e.wacheSzeneMin)
                        neu.Add(new Warnung { id = "szene", stufe = "gelb",
                            seit = szeneSeit.Value,
                            text = Sprache.T("Seit {0} live in „{1}“ – noch gewollt?",
                                Dauer(jetzt - szeneSeit.Value), szeneAkt) });
                }

                // Der Raid-Bericht verfällt nach RaidSek oder außerhalb einer
                // Pausenszene.
                if (raidUm != null) {
                    // Expires strictly after 120 s, or as soon as the program scene is no longer a
                    // pause.
                    if ((jetzt - raidUm.Value).TotalSeconds > RaidSek || !PausenSzene(szeneAkt, true))
                        raidUm = null;
                }
                // Unlike the other warnings, this one does not check the live state.
                if (raidUm != null && e.wacheRaid)
                    neu.Add(new Warnung { id = "raid", stufe = "rot", seit = raidUm.Value,
                        text = Sprache.T("Raid von {0} ({1}) – du bist in „{2}“",
                            raidName, Raider(raidMenge), szeneAkt) });

                if (live && e.wacheGesundheit && gesundheit != null && (string)gesundheit["ampel"] != "gruen") {
                    bool verbindet = (bool)gesundheit["verbindet"];
                    string t = verbindet
                        ? Sprache.T("OBS verbindet den Stream neu")
                        : Sprache.T("Stream wackelt: {0} % Netz, {1} % Kodierer, {2} % Grafik verloren",
                            Zahl(gesundheit["netz"]), Zahl(gesundheit["kodierer"]),
                            Zahl(gesundheit["render"]));
                    // Keeps the start time of an existing "netz" warning, so its age runs on when
                    // the level switches between yellow and red.
                    Warnung bisher = alt.FirstOrDefault(w => w.id == "netz");
                    neu.Add(new Warnung { id = "netz", stufe = (string)gesundheit["ampel"],
                        seit = bisher == null ? jetzt : bisher.seit, text = t });
                }

                // Ursache weg → Quittierung vergessen, damit eine künftige
                // Ursache wieder sichtbar ist.
                quittiert.RemoveWhere(id => !neu.Any(w => w.id == id));
                // Drops dismissed warnings after the cleanup above, so an id that is still active
                // stays hidden.
                neu.RemoveAll(w => quittiert.Contains(w.id));
                warnungen = neu;
            }

            // The signature holds only id and level in order, so text that changes each second,
            // such as durations, does not raise Geaendert.
            if (Signatur(alt) != Signatur(neu)) Melden();
        }

        private static string Signatur(List<Warnung> l) {
            return string.Join("|", l.Select(w => w.id + ":" + w.stufe));
        }

        private static string Dauer(TimeSpan t) {
            // Whole minutes from one minute up, seconds below: 95 s gives "1 Min.", 45 s gives "45
            // s".
            return t.TotalMinutes >= 1
                ? Sprache.T("{0} Min.", (int)t.TotalMinutes)
                : Sprache.T("{0} s", (int)Math.Max(0, t.TotalSeconds));
        }

        private static string Raider(double n) {
            // Exactly 1 uses the singular text; other counts are shown without decimals.
            return n == 1 ? Sprache.T("1 Zuschauer")
                          : Sprache.T("{0} Zuschauer",
                                n.ToString("0", CultureInfo.InvariantCulture));
        }

        private static string Zahl(object v) {
            double? z = Json.Zahl(v);
            // Missing or non-numeric values show as 0, with one decimal at most, formatted in
            // Sprache.Kultur.
            return (z ?? 0).ToString("0.#", Sprache.Kultur);
        }

        // Eine Warnung zurücknehmen; verschwindet die Ursache und kehrt
        // später wieder, meldet sie sich erneut.
        public static bool Quittieren(string id) {
            bool da;
            lock (sperre) {
                da = warnungen.Any(w => w.id == id);
                if (da) quittiert.Add(id);
            }
            if (da) Pruefen();
            return da;
        }

        private static void Melden() {
            Action a = Geaendert;
            // The handler is copied to a local before the call, and exceptions from subscribers
            // are swallowed so they cannot break the tick or event path.
            if (a != null) { try { a(); } catch { } }
        }

        public static List<Warnung> Warnungen {
            // Returns a new list holding the same Warnung objects.
            get { lock (sperre) return warnungen.ToList(); }
        }

        public static Dictionary<string, object> Gesundheit {
            // A shallow copy, so callers cannot change the stored dictionary.
            get { lock (sperre) return gesundheit == null ? null : new Dictionary<string, object>(gesundheit); }
        }

        public static string Mikro {
            get { lock (sperre) return mikro; }
        }

        /// <summary>
        /// Each property is read under its own lock, so the three parts can come from different
        /// moments.
        /// </summary>
        public static Dictionary<string, object> Objekt() {
            return new Dictionary<string, object> {
                { "warnungen", Warnungen.Select(w => w.Objekt()).ToList() },
                { "gesundheit", Gesundheit },
                { "mikro", Mikro }
            };
        }
    }
}

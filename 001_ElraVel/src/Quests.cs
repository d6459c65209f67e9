/*
 * Tracks progress toward the configured quests and pushes the progress list to the overlay and
 * settings. Alert, Chat, Zaehlen and Eigene each pass a per-quest contribution function to Melden.
 * Melden runs Liste under the shared lock, adds each contribution to the per-signature state,
 * marks goals as reached, and builds the list to send. Each state resets by itself when its day,
 * week or session key changes. Chat and counter updates are sent in a bundle after one second. A
 * separate 1.5 s timer writes the state to quests.json, and Laden replaces it from that file at
 * startup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Windows.Foundation.Collections;

namespace ElraVel
{
    /// <summary>
    /// Quests/Missionen (Premium): Fortschrittsanzeigen in der Tafel, z. B.
    /// Follower, Subs, Bits, Spendensumme, Kanalpunkte, TikTok-Geschenke,
    /// Likes, Shares, Raids, Chatnachrichten oder ein eigenes Ereignis.
    /// Test-Ereignisse zählen nicht.
    /// </summary>
    public static class Quests
    {
        /// <summary>
        /// Supplies the current settings. When it is unset or returns null, Liste returns an empty
        /// list, Aktiv is false, Eigene returns false and Speichern keeps all stored states.
        /// </summary>
        public static Func<Einstellungen> Einst;

        /// <summary>
        /// Was ein Ereignis für eine Mission zählt.
        /// </summary>
        public static double Beitrag(string art, Dictionary<string, object> a, string waehrung)
        {
            // The test flag only counts when it is stored as a boolean true, so a text "true"
            // would still count.
            if (a == null || Json.Hole(a, "test") as bool? == true) return 0;    // Test zählt nicht
            string n = Json.Str(a, "art");
            // Negative or missing amounts become 0 before any case uses them.
            double menge = Math.Max(0, Json.Zahl(Json.Hole(a, "menge")) ?? 0);
            switch (art)
            {
                case "follower": return n == "follow" ? 1 : 0;
                case "subs":
                    // Gifted subs count by amount, with at least 1: menge 4.6 gives 5, and menge 0
                    // gives 1.
                    if (n == "geschenk") return Math.Max(1, Math.Round(menge));
                    return n == "sub" || n == "resub" || n == "mitglied" ? 1 : 0;
                case "bits": return n == "bits" ? Math.Round(menge) : 0;
                case "spenden":
                    if (n != "spende" && n != "superchat") return 0;
                    string w = Json.Str(a, "waehrung") ?? "";
                    // A donation counts only if it carries no currency or the quest's currency
                    // (EUR when the quest has none), rounded to cents. A USD donation for an EUR
                    // quest adds 0.
                    return w == "" || w == (waehrung ?? "EUR") ? Math.Round(menge, 2) : 0;
                case "kanalpunkte": return n == "kanalpunkte" ? 1 : 0;
                case "tiktok": return n == "geschenk-tiktok" ? Math.Max(1, Math.Round(menge)) : 0;   // Anzahl Geschenke
                case "diamanten":    // TikTok-Diamanten
                    if (n != "geschenk-tiktok") return 0;
                    // The diamond value goes through Ereignis.Grenzwert, becomes 0 when that
                    // yields null, and is then rounded.
                    return Math.Round(Ereignis.Grenzwert(Json.Hole(a, "diamanten")) ?? 0);
                case "likes":    // TikTok-Likes als Zuwachs im Merker
                    if (n != "like") return 0;
                    return Math.Round(Ereignis.Grenzwert(Json.Hole(a, "zuwachs")) ?? 0);
                case "teilen": return n == "teilen" ? 1 : 0;
                case "raids": return n == "raid" ? 1 : 0;
                // Chat quests get nothing from alerts, because Chat() feeds them separately.
                case "chat": return 0;    // besonderer Zähler, siehe Chat()
            }
            // Unknown kinds, including "eigene", add nothing here, so custom quests change only
            // through Eigene.
            return 0;
        }

        /// <summary>Perioden-Kennung zum Zeitpunkt: Tag, Woche (Mo) oder ab Sitzungsstart.</summary>
        public static string Periode(string zeitraum)
        {
            // Local time is used so that day and week boundaries follow the local clock. Jetzt can
            // be swapped out to test this.
            DateTimeOffset jetzt = Jetzt().ToLocalTime();
            switch (zeitraum)
            {
                case "tag": return "t:" + jetzt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                case "woche":
                    // DayOfWeek counts from Sunday = 0, so +6 mod 7 maps Monday to 0 and Sunday to
                    // 6. For a Wednesday (3) the result is 2, and the date goes back two days to
                    // Monday.
                    int wd = ((int)jetzt.DayOfWeek + 6) % 7;     // Montag = 0
                    return "w:" + jetzt.Date.AddDays(-wd).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            // Any other period value means "per session". It is keyed by session start ticks, or
            // "s:0" when no session has started.
            DateTimeOffset? start = Zentrale.Sitzung.Start;
            return "s:" + (start.HasValue ? start.Value.UtcTicks.ToString(CultureInfo.InvariantCulture) : "0");
        }

        // aktueller Stand je Quest-Signatur
        private class Stand { public double wert; public bool erledigt; public string erledigtUm; public string periode = ""; }
        /// <summary>
        /// Guards staende and the creation and resetting of both timers.
        /// </summary>
        private static readonly object sperre = new object();
        /// <summary>
        /// Holds progress per quest signature, so quests with the same signature share one state.
        /// </summary>
        private static Dictionary<string, Stand> staende = new Dictionary<string, Stand>();
        private static Stand StandFuer(Quest q)
        {
            // The period key is computed on every lookup, so a reset happens lazily, on the first
            // access after the period changes.
            string sig = q.Signatur(), per = Periode(q.zeitraum);
            Stand s;
            if (!staende.TryGetValue(sig, out s))
            {
                s = new Stand { periode = per };
                staende[sig] = s;
            }
            if (s.periode != per)     // neuer Tag/Woche/Sitzung → wieder bei null
            {
                s.periode = per; s.wert = 0; s.erledigt = false; s.erledigtUm = null;
            }
            return s;
        }

        /// <summary>Die Liste für das Senden (mit Sperren-Auflösung) sowie die geschaffte Quest.</summary>
        public static List<Dictionary<string, object>> Liste(out string geschafft, Func<Quest, double> dazu)
        {
            geschafft = null;
            Einstellungen e = Einst != null ? Einst() : null;
            var l = new List<Dictionary<string, object>>();
            if (e == null) return l;
            lock (sperre)
            {
                // Tracks whether the previous quest in list order is done. Chained quests depend
                // on this.
                bool dieVorherige = true;     // die erste Quest ist immer freigegeben
                foreach (Quest q in e.quests.liste)
                {
                    Stand s = StandFuer(q);
                    // A chained quest stays locked until the quest before it is done, and a locked
                    // quest receives no contribution. If quest 1 is open, quest 2 with kette is
                    // locked.
                    bool gesperrt = q.kette && !dieVorherige;
                    // Finished quests stop accumulating until their period resets.
                    if (!gesperrt && !s.erledigt && dazu != null)
                    {
                        double z = dazu(q);
                        if (z != 0)
                        {
                            // The value is rounded to cents and floored at 0, so negative Eigene
                            // deltas cannot go below zero. For example, 3 + (−5) gives 0.
                            s.wert = Math.Max(0, Math.Round(s.wert + z, 2));
                            if (s.wert >= q.ziel)
                            {
                                s.erledigt = true;
                                s.erledigtUm = Json.Zeit(Jetzt());
                                // Only the first quest finished in this pass is reported as
                                // geschafft. Others are marked done silently.
                                if (geschafft == null) geschafft = Titel(q);
                            }
                        }
                    }
                    // The shown progress is capped at the goal, even when the stored value
                    // overshoots it.
                    l.Add(new Dictionary<string, object> {
                        { "titel", Titel(q) }, { "art", q.art }, { "ziel", q.ziel },
                        { "stand", Math.Min(s.wert, q.ziel) }, { "erledigt", s.erledigt },
                        { "gesperrt", gesperrt }, { "zeitraum", q.zeitraum },
                        { "waehrung", q.art == "spenden" ? q.waehrung : null }
                    });
                    // This is set after any completion in the same pass. Finishing quest 1
                    // therefore unlocks a chained quest 2 at once, and quest 2 receives the same
                    // event's contribution.
                    dieVorherige = s.erledigt;
                }
            }
            return l;
        }

        /// <summary>Anzeigetitel einer Quest (eigener Titel, sonst Vorlage).</summary>
        public static string Titel(Quest q)
        {
            if (!string.IsNullOrWhiteSpace(q.titel)) return q.titel;
            // Whole goals show without decimals, and others with up to two in the UI culture: 10
            // gives "10", and 2.5 gives "2.5" or "2,5".
            string z = q.ziel.ToString(q.ziel == Math.Round(q.ziel) ? "0" : "0.##", Sprache.Kultur);
            switch (q.art)
            {
                case "follower": return Sprache.T("{0} neue Follower", z);
                case "subs": return Sprache.T("{0} Subs", z);
                case "bits": return Sprache.T("{0} Bits", z);
                case "spenden": return Sprache.T("{0} {1} Spenden", z, q.waehrung);
                case "kanalpunkte": return Sprache.T("{0} Kanalpunkte-Einlösungen", z);
                case "tiktok": return Sprache.T("{0} TikTok-Geschenke", z);
                case "diamanten": return Sprache.T("{0} TikTok-Diamanten", z);
                case "likes": return Sprache.T("{0} Likes", z);
                case "teilen": return Sprache.T("{0}-mal geteilt", z);
                case "raids": return Sprache.T("{0} Raids", z);
                case "chat": return Sprache.T("{0} Chatnachrichten", z);
                // Covers "eigene" and any unknown kind.
                default: return Sprache.T("Mission");
            }
        }

        private static bool Aktiv
        {
            // Requires settings, quests switched on, and a premium license.
            get { Einstellungen e = Einst != null ? Einst() : null; return e != null && e.quests.aktiv && Lizenz.Premium; }
        }

        /// <summary>Neues Alert-Ereignis (Twitch/TikTok/YouTube) → Mission(en).</summary>
        public static void Alert(Dictionary<string, object> a)
        {
            if (!Aktiv || Json.Hole(a, "test") as bool? == true) return;
            Melden(q => Beitrag(q.art, a, q.waehrung));
        }

        /// <summary>Nachricht im Chat → Chat-Mission(en), gebündelt gesendet.</summary>
        public static void Chat()
        {
            if (!Aktiv) return;
            Melden(q => q.art == "chat" ? 1 : 0, gebuendelt: true);
        }

        /// <summary>Merker-Stand gewachsen (Likes) – die genaue Zahl zählt in der Mission.</summary>
        public static void Zaehlen(string zaehler, double n)
        {
            if (!Aktiv || zaehler != "likes") return;
            // The like count is rounded and applied only to likes quests, and only for the "likes"
            // counter.
            Melden(q => q.art == "likes" ? Math.Round(n) : 0, true);
        }

        /// <summary>„Zum Ziel hinzufügen“/„Vom Ziel nehmen“ – eigenes Ereignis in der Quest Nr. nr (1-Basis).</summary>
        public static bool Eigene(int nr, double delta)
        {
            Einstellungen e = Einst != null ? Einst() : null;
            // nr is 1-based. For example, nr 3 with two quests returns false, as does a target
            // that is not of kind "eigene".
            if (e == null || nr < 1 || nr > e.quests.liste.Count || e.quests.liste[nr - 1].art != "eigene") return false;
            Quest ziel = e.quests.liste[nr - 1];
            // Reference equality limits the delta to that exact quest instance, even if another
            // quest has identical fields.
            Melden(q => ReferenceEquals(q, ziel) ? delta : 0);
            return true;
        }

        /// <summary>
        /// Created once and reused. Change restarts the countdown for bundled sends.
        /// </summary>
        private static System.Threading.Timer verteilTimer;

        /// <summary>
        /// Wendet die Beiträge an, legt den Stand ab und sendet die Liste
        /// (mit evtl. geschaffter Quest) an Overlay und Einstellungen. Gebündelte
        /// Ereignisse (Chat, Zähler) laufen 1 s nach:
        /// der Timer wird mit jedem neuen Ereignis neu gesetzt.
        /// </summary>
        private static void Melden(Func<Quest, double> dazu, bool gebuendelt = false)
        {
            string g;
            List<Dictionary<string, object>> l = Liste(out g, dazu);
            // Every report schedules a save, even when nothing changed.
            SpaeterSpeichern();
            // A completion is sent immediately, with its title, even for bundled sources, and is
            // recorded in the stream history.
            if (g != null)
            {
                // geschaffte Quests in den Verlauf
                StreamStory.Merken("quest", g);
                Senden(l, g);
            }
            else if (!gebuendelt) Senden(l, null);   // einzelne Ereignisse (Alert, Eigene) direkt
            else lock (sperre)
                {
                    // The timer starts disabled. Its callback rebuilds the list without
                    // contributions, so it sends the state as it is when the timer fires.
                    if (verteilTimer == null) verteilTimer = new System.Threading.Timer(_ => DesignWahl.Sicher(() =>
                    { string x; Senden(Liste(out x, null), null); }), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                    // Chat messages at 0, 0.5 and 0.9 s lead to a single send at 1.9 s.
                    verteilTimer.Change(1000, System.Threading.Timeout.Infinite);
                }
        }

        /// <summary>Sendet die aktuelle Fortschrittsliste an Overlay und Einstellungen.</summary>
        private static void Senden(List<Dictionary<string, object>> l, string geschafft)
        {
            // The payload carries the current Aktiv value, so the overlay can hide the quests when
            // they are inactive.
            Zentrale.Senden("quest", new Dictionary<string, object> {
                { "aktiv", Aktiv }, { "liste", l }, { "geschafft", geschafft } });
        }

        /// <summary>Aktueller Auftrag für Seitenstart/Vorschau.</summary>
        public static Dictionary<string, object> Objekt()
        {
            // Building the list without contributions still creates or resets states for the
            // current periods. No completion is reported.
            string g; return new Dictionary<string, object> {
                { "aktiv", Aktiv }, { "liste", Liste(out g, null) }, { "geschafft", null } };
        }

        /// <summary>Setup geändert → neue Quests starten frisch; Fortschrittsanzeige sofort neu.</summary>
        public static void Neu()
        {
            string g;
            // Liste creates fresh states for new signatures and resets expired ones before
            // sending.
            Senden(Liste(out g, null), null);
            SpaeterSpeichern();
        }

        /// <summary>Gespeicherten Stand laden (beim Start); abgelaufene Perioden beginnen von selbst neu.</summary>
        public static void Laden()
        {
            try
            {
                // Nothing is loaded when storage is disabled or the file does not exist. In that
                // case the in-memory states stay as they are.
                if (Speicher.Aus || !System.IO.File.Exists(Datei)) return;
                var d = Json.Objekt(System.IO.File.ReadAllText(Datei, System.Text.Encoding.UTF8));
                var neu = new Dictionary<string, Stand>();
                foreach (var kv in d)
                {
                    var v = kv.Value as Dictionary<string, object>;
                    // Values that are not objects are skipped. Once 50 entries are taken, the rest
                    // of the file is ignored.
                    if (v == null || neu.Count >= 50) continue;      // begrenzt: Signaturen wechseln mit Einrichtungen
                    neu[kv.Key] = new Stand {
                        periode = Json.Str(v, "periode") ?? "",
                        wert = Math.Max(0, Math.Min(1e12, Json.Zahl(Json.Hole(v, "wert")) ?? 0)),
                        erledigt = Json.Hole(v, "erledigt") as bool? == true,
                        erledigtUm = Json.Str(v, "erledigtUm") };
                }
                // The whole map is swapped under the lock, so any in-memory states from before
                // loading are discarded.
                lock (sperre) staende = neu;
            }
            catch (Exception ex) { Protokoll.Schreibe("Quests laden: " + ex.Message); }
        }

        private static System.Threading.Timer speicherTimer;

        /// <summary>Stand nach kurzer Ruhe sichern (entprellt).</summary>
        private static void SpaeterSpeichern()
        {
            if (Speicher.Aus) return;
            lock (sperre)
            {
                if (speicherTimer == null)
                    speicherTimer = new System.Threading.Timer(_ => DesignWahl.Sicher(Speichern), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                // Each call pushes the save back to 1.5 s after the latest report.
                speicherTimer.Change(1500, System.Threading.Timeout.Infinite);
            }
        }
        /// <summary>
        /// The data is copied under the lock, and the file is written outside it, so file I/O never
        /// blocks event handling.
        /// </summary>
        public static void Speichern()
        {
            if (Speicher.Aus) return;
            Dictionary<string, object> d; Einstellungen e;
            lock (sperre)
            {
                // Signaturen nicht mehr in den Einstellungen: alte Stände fallen weg
                e = Einst != null ? Einst() : null;
                // Without settings, sigs is null and every state is kept. Otherwise only
                // signatures of configured quests are written.
                HashSet<string> sigs = e != null ? new HashSet<string>(e.quests.liste.Select(q => q.Signatur())) : null;
                d = staende.Where(kv => sigs == null || sigs.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => (object)new Dictionary<string, object>
                    { { "periode", kv.Value.periode }, { "wert", kv.Value.wert }, { "erledigt", kv.Value.erledigt }, { "erledigtUm", kv.Value.erledigtUm } });
            }
            try
            {
                System.IO.Directory.CreateDirectory(Speicher.Ordner);
                // The file is written as UTF-8 without a byte order mark. Failures are only
                // logged.
                System.IO.File.WriteAllText(Datei, Json.Text(d), new System.Text.UTF8Encoding(false));
            }
            catch (Exception ex) { Protokoll.Schreibe("Quests speichern: " + ex.Message); }
        }

        /// <summary>
        /// This clock is used for period keys and completion timestamps. It can be replaced in
        /// tests.
        /// </summary>
        public static Func<DateTimeOffset> Jetzt = () => DateTimeOffset.Now;
        private static string Datei { get { return System.IO.Path.Combine(Speicher.Ordner, "quests.json"); } }
    }
}

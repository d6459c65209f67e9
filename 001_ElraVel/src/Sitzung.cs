/*
 * Keeps the running state of one stream day: highlight lists per group, counter totals, donations
 * per currency, the latest entry per kind, viewers per source and a per-minute history, all
 * guarded by one lock. Merken, Chat, Zuschauer and Zaehlen feed events in under that lock. All of
 * them except Chat then schedule a save that runs once a second has passed without a further
 * request. Bilanz and Objekt build detached snapshots for the archive, the browser and the file.
 * Neu archives the old day's balance, resets all state and, for the central session, resets the
 * modules that depend on it. Laden rebuilds state from sitzung.json with range checks, and
 * Speichern writes it through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace ElraVel
{
    /// <summary>
    /// Der laufende Stream-Tag: wer hat wann was hinterlassen. Alles, was auf
    /// dem Bildschirm eine Benachrichtigung war und sich danach verliert, wird
    /// hier aufgehoben.
    /// </summary>
    public class Sitzung
    {
        /// <summary>
        /// The four highlight groups; Leer creates one list for each, and Laden reads only these
        /// keys under "highlights".
        /// </summary>
        static readonly string[] Gruppen = { "follower", "subs", "raids", "support" };
        /// Höchstzahl der Einträge je Gruppe; ältere fallen heraus.
        public const int MaxJeGruppe = 100;
        /// <summary>
        /// The valid counter names: LeereSummen sets each to zero, Zaehlen ignores any other name,
        /// and Laden restores only these.
        /// </summary>
        static readonly string[] Zaehler = { "follower", "subs", "raids", "raidZuschauer", "bits", "kanalpunkte", "tiktok", "diamanten", "likes", "teilen" };
        /// <summary>
        /// The keys Laden accepts under "zuletzt"; they are exactly the non-null results of
        /// ZuletztArt.
        /// </summary>
        static readonly string[] ZuletztArten = { "follow", "sub", "raid", "bits", "spende", "tiktok", "kanalpunkte", "like", "teilen" };

        /// <summary>Die Minutenzeile unter der aktuellen Minute, oder ohne Sitzung /
        /// außerhalb des Tages nichts. Aufruf nur unter der Sperre.</summary>
        double[] MinuteOhneSperre()
        {
            if (start == null) return null;
            // Whole minutes since the start, e.g. start 10:00 and now 10:03:59 gives row 3.
            int i = (int)Math.Floor((DateTimeOffset.Now - start.Value).TotalMinutes);
            // Only the first 24 hours get rows (0 to 1439); a time before the start or after that
            // yields null, and callers then skip the history.
            if (i < 0 || i >= 24 * 60) return null;

            double[] z;
            // Rows are created lazily with five slots, used by the callers as: [0] highest total
            // viewers, [1] chat messages, [2] non-test notifications, [3] follows, [4] raid
            // viewers.
            if (!verlauf.TryGetValue(i, out z)) verlauf[i] = z = new double[5];
            return z;
        }

        /// <summary>Der Verlauf als Liste im Muster, den Auswertung.Verlauf einliest.</summary>
        List<object> VerlaufOhneSperre()
        {
            // Rows come out sorted by minute as [minute, slot0..slot4], all doubles, which is the
            // shape Laden reads back through Auswertung.Verlauf and keys by element 0.
            return verlauf.OrderBy(kv => kv.Key)
                .Select(kv => (object)new List<object>
                    { (double)kv.Key, kv.Value[0], kv.Value[1], kv.Value[2], kv.Value[3], kv.Value[4] })
                .ToList();
        }

        static Dictionary<string, double> LeereSummen()
        {
            var s = new Dictionary<string, double>();
            foreach (var z in Zaehler) s[z] = 0;
            return s;
        }

        /// <summary>
        /// Die Art, unter der eine Benachrichtigung als „zuletzt" geführt wird.
        /// </summary>
        public static string ZuletztArt(string art)
        {
            // Unlike Gruppe, this also covers kanalpunkte, like and teilen, which have a latest
            // entry but no highlight group; TikTok gifts get their own "tiktok" kind rather than
            // "spende".
            switch (art)
            {
                case "follow": return "follow";
                case "sub": case "resub": case "geschenk": case "mitglied": return "sub";
                case "raid": return "raid";
                case "bits": return "bits";
                case "superchat": case "spende": return "spende";
                case "geschenk-tiktok": return "tiktok";
                case "kanalpunkte": return "kanalpunkte";
                case "like": return "like";
                case "teilen": return "teilen";
                default: return null;
            }
        }

        static Dictionary<string, List<Dictionary<string, object>>> Leer()
        {
            var d = new Dictionary<string, List<Dictionary<string, object>>>();
            foreach (var g in Gruppen) d[g] = new List<Dictionary<string, object>>();
            return d;
        }

        /// <summary>Die Gruppe, in die eine Benachrichtigung gehört.</summary>
        public static string Gruppe(string art)
        {
            // A null here means no highlight entry; Merken drops a notification only when both
            // this and ZuletztArt return null.
            switch (art)
            {
                case "follow": return "follower";
                case "sub": case "resub": case "geschenk": case "mitglied": return "subs";
                case "raid": return "raids";
                case "bits": case "superchat": case "spende": case "geschenk-tiktok": return "support";
                default: return null;
            }
        }

        /// <summary>
        /// Guards every field below; methods ending in OhneSperre expect the caller to hold it
        /// already.
        /// </summary>
        readonly object sperre = new object();
        Dictionary<string, List<Dictionary<string, object>>> listen = Leer();
        Dictionary<string, double> summen = LeereSummen();
        /// <summary>
        /// Donation totals keyed by currency code, with "" for donations that had no currency.
        /// </summary>
        Dictionary<string, double> spenden = new Dictionary<string, double>();
        /// Die zuletzt gezeigte Benachrichtigung je Art.
        Dictionary<string, Dictionary<string, object>> zuletzt = new Dictionary<string, Dictionary<string, object>>();
        /// Je Quelle, damit die Spitze (größte gleichzeitige Zahl über alle
        /// zusammen) gebildet und ein einzelner Dienst ersetzt werden kann.
        Dictionary<string, int> zuschauer = new Dictionary<string, int>();
        /// <summary>
        /// Minute index since the start mapped to its five-slot row.
        /// </summary>
        Dictionary<int, double[]> verlauf = new Dictionary<int, double[]>();
        long chat;
        /// <summary>
        /// Highest total viewers over all sources seen in this session; unlike zuschauer it is
        /// never lowered until Neu.
        /// </summary>
        int spitze;
        DateTimeOffset? start;
        /// <summary>
        /// Time of the last counted activity; Bilanz uses it to limit an archived day that has no
        /// valid end.
        /// </summary>
        DateTimeOffset? letzte;
        DateTimeOffset? ende;
        Timer speicherTimer;
        Timer verteilTimer;
        /// <summary>
        /// True while a delayed broadcast from Zaehlen is pending, so further calls do not re-arm
        /// the timer.
        /// </summary>
        bool verteilGeplant;

        public DateTimeOffset? Start { get { lock (sperre) return start; } }

        /// <summary>
        /// Was die Sitzung in einer Zielart seit dem Start eingebracht hat.
        /// Beim Geld zählen die Spenden in der verlangten Währung und die ohne
        /// Währung zusammen.
        /// </summary>
        public double Summe(string zielArt, string waehrung)
        {
            double v;
            lock (sperre)
            {
                // A null currency counts as "EUR". E.g. EUR 12.5 plus 3 without currency gives
                // 15.5, while donations in other currencies are left out.
                if (zielArt == "spenden")
                {
                    spenden.TryGetValue(waehrung ?? "EUR", out double a);
                    spenden.TryGetValue("", out double b);
                    return a + b;
                }
                // An unknown or null target yields 0.
                return zielArt != null && summen.TryGetValue(zielArt, out v) ? v : 0;
            }
        }

        /// <summary>
        /// Total highlight entries over all groups, at most 4 × MaxJeGruppe = 400.
        /// </summary>
        public int Anzahl { get { lock (sperre) return listen.Values.Sum(l => l.Count); } }

        public void Merken(Dictionary<string, object> a)
        {
            string art = Json.Str(a, "art");
            string gruppe = Gruppe(art);
            string zuletztArt = ZuletztArt(art);
            // Kinds with neither a group nor a latest slot are neither stored nor counted.
            if (gruppe == null && zuletztArt == null) return;

            // Only a real boolean true marks a test; any other value counts as live.
            bool test = Json.Hole(a, "test") as bool? == true;
            var eintrag = new Dictionary<string, object>
            {
                { "art", a["art"] },
                { "plattform", Json.Hole(a, "plattform") },
                { "name", Json.Hole(a, "name") },
                { "menge", Json.Hole(a, "menge") },
                { "monate", Json.Hole(a, "monate") },
                { "waehrung", Json.Hole(a, "waehrung") },
                { "text", Json.Hole(a, "text") },
                { "zeit", Json.Zeit(DateTimeOffset.Now) }
            };
            if (test) eintrag["test"] = true;
            // A missing, non-numeric or negative amount becomes 0.
            double menge = Math.Max(0, Json.Zahl(Json.Hole(a, "menge")) ?? 0);

            lock (sperre)
            {
                if (gruppe != null)
                {
                    var g = listen[gruppe];
                    g.Add(eintrag);
                    // Keeps the group as a rolling window: the 101st entry pushes out the oldest
                    // at index 0.
                    if (g.Count > MaxJeGruppe) g.RemoveAt(0);
                }
                // Testbenachrichtigungen zählen nicht in die Summen.
                if (!test)
                {
                    switch (art)
                    {
                        case "follow": summen["follower"] += 1; break;
                        case "sub": case "resub": case "mitglied": summen["subs"] += 1; break;
                        // A gift adds the rounded number of subs, at least one: menge 5 adds 5,
                        // while menge 0 still adds 1.
                        case "geschenk": summen["subs"] += Math.Max(1, Math.Round(menge)); break;
                        case "raid": summen["raids"] += 1; summen["raidZuschauer"] += Math.Round(menge); break;
                        case "bits": summen["bits"] += Math.Round(menge); break;
                        case "kanalpunkte": summen["kanalpunkte"] += 1; break;
                        case "geschenk-tiktok":
                            summen["tiktok"] += Math.Max(1, Math.Round(menge));
                            // Diamonds come from the separate "diamanten" field and count 0 when
                            // Grenzwert yields null.
                            summen["diamanten"] += Math.Round(Ereignis.Grenzwert(Json.Hole(a, "diamanten")) ?? 0);
                            break;
                        // Likes add the "zuwachs" field, not menge.
                        case "like": summen["likes"] += Math.Round(Ereignis.Grenzwert(Json.Hole(a, "zuwachs")) ?? 0); break;
                        case "teilen": summen["teilen"] += 1; break;
                        case "superchat": case "spende":
                        {
                            // Donations are summed per currency and rounded to cents, e.g. 4.5 +
                            // 0.333 is stored as 4.83.
                            string w = Json.Str(a, "waehrung") ?? "";
                            spenden.TryGetValue(w, out double v);
                            spenden[w] = Math.Round(v + menge, 2);
                            break;
                        }
                    }
                    // Test entries still appear in the highlight list, but they do not become the
                    // latest entry, do not mark activity and do not enter the history.
                    if (zuletztArt != null) zuletzt[zuletztArt] = eintrag;
                    letzte = DateTimeOffset.Now;
                    var z = MinuteOhneSperre();
                    if (z != null)
                    {
                        // Every live notification counts in slot 2, including kinds without a
                        // group such as likes.
                        z[2]++;
                        if (art == "follow") z[3]++;
                        if (art == "raid") z[4] += Math.Round(menge);
                    }
                }
            }
            // Runs outside the lock and also for test notifications, since the highlight list
            // changed.
            SpaeterSpeichern();
        }

        public void Chat()
        {
            lock (sperre)
            {
                // No save is scheduled here; the count reaches the file with the next save
                // triggered by another call.
                chat++;
                letzte = DateTimeOffset.Now;
                var z = MinuteOhneSperre();
                if (z != null) z[1]++;
            }
        }

        /// <summary>Zuschauerzahl einer Quelle. Eine Zahl unter null oder eine Quelle
        /// ohne Kennung ändert nichts. In die Minutenzeile geht jeweils die höchste
        /// Gesamtzahl ein.</summary>
        public void Zuschauer(string plattform, int n)
        {
            // Values outside 0 to 100,000,000 and sources without a name are ignored.
            if (n < 0 || n > 100000000 || string.IsNullOrEmpty(plattform)) return;
            lock (sperre)
            {
                // Replaces the previous value of this source, so the sum stays current. E.g.
                // sources at 50 and 20 give 70; if the first drops to 40 the total is 60, but
                // spitze stays at 70.
                zuschauer[plattform] = n;
                int gesamt = zuschauer.Values.Sum();
                if (gesamt > spitze) spitze = gesamt;
                // A report of zero viewers does not count as activity.
                if (n > 0) letzte = DateTimeOffset.Now;
                var z = MinuteOhneSperre();
                // Slot 0 keeps the highest total reported during that minute.
                if (z != null && gesamt > z[0]) z[0] = gesamt;
            }
            SpaeterSpeichern();
        }

        /// <summary>Alle Quellen zusammen, wie sie gerade sind.</summary>
        public int ZuschauerJetzt
        {
            get { lock (sperre) return zuschauer.Values.Sum(); }
        }

        /// <summary>Der Tag ist zu Ende: das Ende wird vermerkt, die Zuschauerzahlen
        /// der Quellen verfallen.</summary>
        public void Beendet()
        {
            lock (sperre)
            {
                // Without a started session there is nothing to end, and no save is scheduled.
                if (start == null) return;
                ende = DateTimeOffset.Now;
                // ZuschauerJetzt drops to 0, while spitze and the history keep their values.
                zuschauer.Clear();
            }
            SpaeterSpeichern();
        }

        public Dictionary<string, object> Bilanz()
        {
            lock (sperre) return BilanzOhneSperre(false);
        }

        Dictionary<string, object> BilanzOhneSperre(bool archiv)
        {
            // Returns null when no session has ever started.
            if (start == null) return null;
            var jetzt = DateTimeOffset.Now;
            // Ein abgeschlossener Tag endet, wo er endete — die Minuten danach
            // gehören nicht zu ihm.
            // Fehlt das Ende oder liegt es vor dem letzten Eintrag, gilt beim
            // Archivieren die Zeit des jüngsten Eintrags.
            DateTimeOffset bis;
            // A recorded end is used only if no activity came after it.
            if (ende != null && (letzte == null || ende.Value >= letzte.Value))
                bis = ende.Value;
            else
                bis = archiv ? (letzte ?? start.Value) : jetzt;
            // Prevents negative durations when the end time lies before the start.
            if (bis < start.Value) bis = start.Value;
            double minuten = Math.Round((bis - start.Value).TotalMinutes);
            // Eine Sitzung ganz ohne Zahlen, die kürzer als fünf Minuten dauerte,
            // wird nicht archiviert.
            bool gehalt = summen.Values.Any(v => v > 0) || spenden.Values.Any(v => v > 0)
                || chat > 0 || spitze > 0;  // ein reiner Zuschauertag zählt auch
            // Only archiving drops empty sessions under five minutes, e.g. four minutes with no
            // counts yields null and nothing is archived.
            if (archiv && !gehalt && minuten < 5) return null;
            var sv = new Dictionary<string, object>();
            foreach (var kv in summen) sv[kv.Key] = kv.Value;
            var sp = new Dictionary<string, object>();
            // The balance lists only currencies with a positive total, whereas Objekt lists all of
            // them.
            foreach (var kv in spenden) { if (kv.Value > 0) sp[kv.Key] = kv.Value; }
            return new Dictionary<string, object>
            {
                { "start", Json.Zeit(start.Value) },
                { "ende", Json.Zeit(bis) },
                { "minuten", minuten },
                { "summen", sv },
                { "spenden", sp },
                { "chat", (double)chat },
                { "zuschauerSpitze", (double)spitze },
                { "verlauf", VerlaufOhneSperre() }
            };
        }

        /// <summary>Zählt eine Zahl zu einem Zähler der Sitzung hinzu. Sie geht
        /// nicht in „zuletzt" ein.</summary>
        public void Zaehlen(string zaehler, double n)
        {
            // Zero, negative, NaN and infinite amounts and unknown counter names change nothing
            // and schedule no save.
            if (n <= 0 || double.IsNaN(n) || double.IsInfinity(n)
                || Array.IndexOf(Zaehler, zaehler) < 0) return;
            lock (sperre)
            {
                // The amount is rounded before adding, and the total is capped at 1e12, the same
                // bound Laden accepts. An amount of 0.4 therefore passes the check but adds 0.
                summen[zaehler] = Math.Min(1e12, summen[zaehler] + Math.Round(n));
                // Quests receive the unrounded amount, and only for the central session.
                if (this == Zentrale.Sitzung) Quests.Zaehlen(zaehler, n);
                // The timer is created once and kept idle until it is armed below.
                verteilTimer = verteilTimer ?? new Timer(_ =>
                {
                    lock (sperre) verteilGeplant = false;
                    Zentrale.Server?.Verteilen("sitzung", Objekt());
                }, null, Timeout.Infinite, Timeout.Infinite);
                // Throttles broadcasts: the first count arms a single shot one second later, and
                // further counts only add until it fires. The callback clears the flag before it
                // builds the snapshot, so counts arriving during the broadcast arm the next one.
                if (!verteilGeplant)
                {
                    verteilGeplant = true;
                    verteilTimer.Change(1000, Timeout.Infinite);
                }
            }
            SpaeterSpeichern();
        }

        /// <summary>
        /// Also starts the very first session, because start is set here regardless of its earlier
        /// value.
        /// </summary>
        public void Neu()
        {
            // Der Stand vor dem Zurücksetzen, nur für die hiesige Sitzung.
            Dictionary<string, object> vorher = this == Zentrale.Sitzung ? Objekt() : null;
            Dictionary<string, object> letzter;
            lock (sperre)
            {
                // Takes the old day's archive balance before any field is reset.
                letzter = BilanzOhneSperre(true);
                start = DateTimeOffset.Now;
                listen = Leer();
                summen = LeereSummen();
                spenden = new Dictionary<string, double>();
                chat = 0;
                spitze = 0;
                zuschauer.Clear();
                letzte = null;
                ende = null;
                verlauf = new Dictionary<int, double[]>();
            }
            // The archive is written outside the lock; it is null when there was no session or it
            // was too short and empty.
            if (letzter != null) Statistik.Archivieren(letzter);
            // Ein neuer Tag beginnt bei null.
            if (this == Zentrale.Sitzung)
            {
                // Resets the modules tied to the central session; StreamStory receives the
                // snapshot taken before the reset.
                Bestenliste.SitzungNeu();
                StreamLevel.SitzungNeu();
                StreamStory.SitzungNeu(vorher);
                Quests.Neu();
                Zeitkapsel.SitzungNeu();
            }
            SpaeterSpeichern();
            Zentrale.Server?.Verteilen("sitzung", Objekt());
        }

        /// <summary>Rohform für die Auswertung im Browser — und Grundlage der Datei.</summary>
        public Dictionary<string, object> Objekt()
        {
            // Each entry and each latest entry is copied into a new dictionary, so callers cannot
            // change the stored ones through the result.
            lock (sperre)
            {
                var h = new Dictionary<string, object>();
                foreach (var kv in listen)
                    h[kv.Key] = kv.Value.Select(x => new Dictionary<string, object>(x)).ToList();
                var s = new Dictionary<string, object>();
                foreach (var kv in summen) s[kv.Key] = kv.Value;
                var sp = new Dictionary<string, object>();
                foreach (var kv in spenden) sp[kv.Key] = kv.Value;
                // Donations are nested under summen as "spenden", the path Laden reads.
                s["spenden"] = sp;
                var z = new Dictionary<string, object>();
                foreach (var kv in zuletzt) z[kv.Key] = new Dictionary<string, object>(kv.Value);
                var w = new Dictionary<string, object>
                {
                    { "chat", (double)chat },
                    { "zuschauerSpitze", (double)spitze },
                    { "letzte", letzte == null ? null : (object)Json.Zeit(letzte.Value) },
                    { "ende", ende == null ? null : (object)Json.Zeit(ende.Value) }
                };
                // The history is not part of this result; Speichern adds it before writing.
                return new Dictionary<string, object>
                {
                    { "start", start == null ? null : (object)Json.Zeit(start.Value) },
                    { "highlights", h },
                    { "summen", s },
                    { "zuletzt", z },
                    { "werte", w }
                };
            }
        }

        static string Datei { get { return Path.Combine(Speicher.Ordner, "sitzung.json"); } }

        public void Laden()
        {
            try
            {
                // With storage disabled or no file present, the current state stays as it is.
                if (Speicher.Aus || !File.Exists(Datei)) return;
                // Everything is parsed into local variables first; a read or parse error before
                // the final block is caught below and leaves the current state untouched.
                var d = Json.Objekt(File.ReadAllText(Datei, Encoding.UTF8));

                DateTimeOffset zeit;
                string start = Json.Str(d, "start");
                var listen = Leer();
                // Keeps at most the first MaxJeGruppe entries of each group in stored order;
                // entries that are not objects are skipped.
                foreach (var g in Gruppen)
                    if (Json.Hole(d, "highlights." + g) is System.Collections.IEnumerable liste)
                        foreach (var x in liste)
                            if (x is Dictionary<string, object> e && listen[g].Count < MaxJeGruppe)
                                listen[g].Add(e);
                var summen = LeereSummen();
                foreach (var z in Zaehler)
                {
                    double? v = Json.Zahl(Json.Hole(d, "summen." + z));
                    // Was negativ oder absurd hoch ist, wird nicht übernommen.
                    if (v != null && v >= 0 && v < 1e12) summen[z] = v.Value;
                }
                var spenden = new Dictionary<string, double>();
                if (Json.Hole(d, "summen.spenden") is Dictionary<string, object> sp)
                    foreach (var kv in sp)
                    {
                        double? v = Json.Zahl(kv.Value);
                        // A currency key is accepted only if it is empty or Ereignis.Waehrung
                        // returns it unchanged.
                        if (v != null && v >= 0 && v < 1e12 && (kv.Key == "" || Ereignis.Waehrung(kv.Key) == kv.Key))
                            spenden[kv.Key] = v.Value;
                    }
                var zuletzt = new Dictionary<string, Dictionary<string, object>>();
                foreach (var art in ZuletztArten)
                    if (Json.Hole(d, "zuletzt." + art) is Dictionary<string, object> a) zuletzt[art] = a;

                // Die Zuschauerzahlen nicht — die sind von gestern.
                double? Z(string pfad) { return Json.Zahl(Json.Hole(d, pfad)); }
                // Missing or out-of-range viewer numbers become 0.
                int Zahl(double? v) { return (v == null || v < 0 || v > 100000000) ? 0 : (int)v.Value; }

                lock (sperre)
                {
                    double? c = Z("werte.chat");
                    // The chat count is restored only within 0 to 1e12; otherwise it is 0.
                    chat = c != null && c >= 0 && c < 1e12 ? (long)c.Value : 0;
                    spitze = Zahl(Z("werte.zuschauerSpitze"));
                    letzte = Zeit(Json.Str(d, "werte.letzte"));
                    ende = Zeit(Json.Str(d, "werte.ende"));
                    zuschauer.Clear();
                    // An unreadable start leaves the session without a start, so Bilanz and the
                    // history treat it as not running.
                    this.start = start != null && DateTimeOffset.TryParse(start, CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out zeit) ? zeit : (DateTimeOffset?)null;
                    this.listen = listen;
                    this.summen = summen;
                    this.spenden = spenden;
                    this.zuletzt = zuletzt;
                    // Rows are keyed by their minute; slots 1 to 5 of each stored row become the
                    // five values.
                    this.verlauf = Auswertung.Verlauf(Json.Hole(d, "verlauf")).ToDictionary(w => (int)w[0],
                        w => new[] { w[1], w[2], w[3], w[4], w[5] });
                }
            }
            catch (Exception e) { Protokoll.Schreibe("Sitzung laden: " + e.Message); }
        }

        static DateTimeOffset? Zeit(string s)
        {
            DateTimeOffset z;
            // Missing or unparseable text gives null.
            return s != null && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out z) ? z : (DateTimeOffset?)null;
        }

        void SpaeterSpeichern()
        {
            if (Speicher.Aus) return;
            // The timer is created once and reused.
            if (speicherTimer == null) speicherTimer = new Timer(_ => Speichern(), null,
                Timeout.Infinite, Timeout.Infinite);
            // Each call pushes the save one second further out, so a burst of events leads to a
            // single write after one quiet second.
            speicherTimer.Change(1000, Timeout.Infinite);
        }

        public void Speichern()
        {
            if (Speicher.Aus) return;
            try
            {
                Directory.CreateDirectory(Speicher.Ordner);
                string ziel = Datei;
                string neu = ziel + ".tmp";
                var d = Objekt();
                // Objekt and the history are read in two separate lock sections, so an event
                // arriving between them can appear in only one of the two.
                lock (sperre) d["verlauf"] = VerlaufOhneSperre();
                // Written as UTF-8 without a byte order mark.
                File.WriteAllText(neu, Json.Text(d), new UTF8Encoding(false));
                // Writing to the temporary file first means a failed write leaves the old file
                // intact; Replace is used when a file exists and Move the first time.
                if (File.Exists(ziel)) File.Replace(neu, ziel, null);
                else File.Move(neu, ziel);
            }
            catch (Exception e) { Protokoll.Schreibe("Sitzung speichern: " + e.Message); }
        }
    }
}

/*
 * Runs a stream bingo board. BingoEinst supplies candidate fields, Starten copies groesse² of them
 * into a private board, and Zaehlen or Umschalten advance or flip fields as events arrive. Every
 * change then goes through Aenderung, which recomputes the full rows, columns and diagonals, notes
 * which of them became full since the previous change, schedules a delayed save to bingo.json and
 * pushes a snapshot to Zentrale. That push is immediate when a field or line completed and batched
 * otherwise. Laden restores a saved board without announcing anything, and all board state is
 * static and guarded by the one lock object.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElraVel
{
    /// <summary>Ein Eintrag im Bingo-Blatt der Einstellungen.</summary>
    public class BingoFeld
    {
        /// <summary>
        /// Must be one of Arten; Laden turns any other value into "eigene".
        /// </summary>
        public string art = "follow";
        public int ziel = 1;    // wie oft es zählen soll, bevor das Feld voll ist
        public string text = ""; // bei art = "eigene" die Beschriftung

        /// <summary>
        /// Known field kinds; Laden checks saved kinds against this list.
        /// </summary>
        public static readonly string[] Arten = new[]
        {
            "follow", "sub", "geschenk", "bits", "spende", "raid",
            "tiktok", "kanalpunkte", "teilen", "chat", "moment", "level",
            "quest", "eigene"
        };
    }

    /// <summary>
    /// Settings for one game: board edge length, whether candidates are shuffled, and the candidate
    /// pool, which may hold more fields than the board needs.
    /// </summary>
    public class BingoEinst
    {
        public int groesse = 3;
        public bool mischen = true;
        public List<BingoFeld> felder = Standard();

        /// <summary>
        /// Builds a new list on every call, so each BingoEinst owns its defaults. It has 17 entries
        /// and no "eigene", enough for a 3×3 board (9) or a 4×4 board (16).
        /// </summary>
        public static List<BingoFeld> Standard() => new List<BingoFeld>
        {
            Neu("follow", 1),  Neu("follow", 5),  Neu("follow", 10),
            Neu("sub", 1),     Neu("sub", 3),     Neu("geschenk", 1),
            Neu("bits", 1),    Neu("raid", 1),    Neu("spende", 1),
            Neu("chat", 100),  Neu("chat", 500),  Neu("kanalpunkte", 1),
            Neu("tiktok", 1),  Neu("teilen", 1),  Neu("moment", 1),
            Neu("level", 1),   Neu("quest", 1),
        };
        static BingoFeld Neu(string a, int z) => new BingoFeld { art = a, ziel = z };
    }

    // ══════════════════════════════════════════════════════════════
    //  EventBingo — Zähler, Speicher und Anzeige des Bretts.
    // ══════════════════════════════════════════════════════════════

    public static class EventBingo
    {
        const string Datei = "bingo.json";
        static readonly object sperre = new object();

        /// <summary>
        /// Live copy of a field; stand counts matching events and erledigt marks it full, set
        /// either by counting or by hand.
        /// </summary>
        class Feld { public string art, text; public int ziel, stand; public bool erledigt; }

        static bool laeuft;
        static int groesse = 3;
        /// <summary>
        /// Holds either exactly groesse² fields or none; Aenderung and Laden rely on that size
        /// before indexing by line numbers.
        /// </summary>
        static List<Feld> felder = new List<Feld>();
        // Welche der 2·groesse+2 Linien voll sind.
        static HashSet<int> linien = new HashSet<int>();
        // Linien, die bei der letzten Änderung voll wurden.
        static List<int> neu = new List<int>();
        // Das ganze Blatt ist erledigt.
        static bool voll;
        public static bool Laeuft
        {
            get { lock (sperre) return laeuft; }
        }
        public static bool HatFelder
        {
            get { lock (sperre) return felder.Count > 0; }
        }

        // ── Start und Ende ──
        public static string Starten()
        {
            // Without a settings source the default settings are used, so a 3×3 board is drawn
            // from the 17 standard fields.
            var e = Spiele.Einst != null ? Spiele.Einst().bingo : new BingoEinst();
            int n = e.groesse * e.groesse;
            // Custom fields with blank text are left out; only the remaining ones count toward the
            // groesse² required.
            var offen = e.felder.Where(f => f.art != "eigene" || !string.IsNullOrWhiteSpace(f.text)).ToList();
            if (offen.Count < n)
                throw new ArgumentException(Sprache.T("Zu wenige Felder: {0} von {1}", offen.Count, n));
            // Sorting by random keys shuffles the pool; without mischen the first n fields in
            // settings order are used.
            if (e.mischen) { var r = new Random(); offen = offen.OrderBy(x => r.Next()).ToList(); }
            lock (sperre)
            {
                laeuft = true;
                voll = false;
                groesse = e.groesse;
                linien.Clear(); neu.Clear();
                // The whole board is replaced, so earlier progress is lost. A ziel of 0 or below
                // becomes 1, and text is kept only for custom fields.
                felder = offen.Take(n).Select(f => new Feld
                {
                    art = f.art, ziel = Math.Max(1, f.ziel),
                    text = f.art == "eigene" ? f.text : ""
                }).ToList();
            }
            // true forces an immediate send, so the new board appears at once and is saved.
            Aenderung(true);
            return Sprache.T("Bingo gestartet");
        }

        /// <summary>
        /// The fields stay in place, so HatFelder stays true and the finished board can still be
        /// shown after the end.
        /// </summary>
        public static string Beenden()
        {
            lock (sperre)
            {
                if (!laeuft) return Sprache.T("Kein Bingo aktiv");
                laeuft = false;
                // Clearing neu here stops lines from the last change from being announced again in
                // the final snapshot.
                neu.Clear();
            }
            Aenderung(true);
            return Sprache.T("Bingo beendet");
        }

        // ── Zählen ──
        // Ordnet die Alert-Arten den Feldarten zu.
        public static void Alert(string art, Dictionary<string, object> a)
        {
            // Alert kinds without a case here are ignored. Several platform kinds feed one field
            // kind, e.g. "resub" and "mitglied" both count as "sub".
            switch (art)
            {
                case "follow": Zaehlen("follow"); break;
                case "sub": case "resub": case "mitglied": Zaehlen("sub"); break;
                case "geschenk": Zaehlen("geschenk"); break;
                case "bits": Zaehlen("bits"); break;
                case "spende": case "superchat": Zaehlen("spende"); break;
                case "raid": Zaehlen("raid"); break;
                case "geschenk-tiktok": Zaehlen("tiktok"); break;
                case "kanalpunkte": Zaehlen("kanalpunkte"); break;
                case "teilen": Zaehlen("teilen"); break;
            }
        }

        public static void Zaehlen(string art)
        {
            bool ganz = false;
            bool wirksam = false;
            lock (sperre)
            {
                // Returning inside the lock skips Aenderung, so events between games change, save
                // and send nothing.
                if (!laeuft) return;
                // Erledigte Felder nehmen nichts mehr auf.
                foreach (var f in felder.Where(x => x.art == art && !x.erledigt))
                {
                    // Every open field of the kind advances together. With the defaults, the first
                    // follow completes the follow-1 field and puts follow-5 and follow-10 at 1.
                    f.stand++;
                    wirksam = true;
                    // ganz makes Aenderung send at once; counts that complete nothing are only
                    // batched.
                    if (f.stand >= f.ziel)
                    {
                        f.erledigt = true;
                        ganz = true;
                    }
                }
            }
            // Nur wenn sich etwas geändert hat, speichern und melden.
            if (wirksam) Aenderung(ganz);
        }

        // Ein Feld von Hand umschalten (Nummer ab 1).
        public static string Umschalten(int nr)
        {
            lock (sperre)
            {
                if (!laeuft) throw new ArgumentException(Sprache.T("Kein Bingo aktiv"));
                if (nr < 1 || nr > felder.Count) throw new ArgumentException(Sprache.T("Unbekanntes Feld"));
                var f = felder[nr - 1];
                f.erledigt = !f.erledigt;
                // After un-marking a field that had reached its target, stand drops back by one,
                // so the next matching event completes it again. With ziel 5 and stand 5, stand
                // becomes 4, and one more event gives 5, which is full.
                if (!f.erledigt && f.stand >= f.ziel) f.stand = f.ziel - 1;
            }
            Aenderung(true);
            return Sprache.T("Feld {0} geändert", nr);
        }

        // Alle Linien eines groesse×groesse-Blatts: jede Zeile, jede Spalte,
        // die beiden Diagonalen — als Liste der Feldnummern (0-basiert).
        public static List<int[]> Linien(int n)
        {
            // Line indices are 0..n-1 for rows, n..2n-1 for columns, 2n for the main diagonal and
            // 2n+1 for the other one. For n = 3 there are 8 lines, e.g. row 1 = [3,4,5] and column
            // 2 = [2,5,8].
            var m = new List<int[]>();
            for (int r = 0; r < n; r++) m.Add(Enumerable.Range(0, n).Select(c => r * n + c).ToArray());
            for (int c = 0; c < n; c++) m.Add(Enumerable.Range(0, n).Select(r => r * n + c).ToArray());
            // Main diagonal: for n = 3 this gives [0,4,8].
            m.Add(Enumerable.Range(0, n).Select(i => i * n + i).ToArray());
            // Anti-diagonal: for n = 3 this gives 0·3+2, 1·3+1, 2·3+0 = [2,4,6].
            m.Add(Enumerable.Range(0, n).Select(i => i * n + n - 1 - i).ToArray());
            return m;
        }

        // ── Speichern und Melden ──
        static void Aenderung(bool sofort)
        {
            bool gross = false;
            lock (sperre)
            {
                neu.Clear();
                // Lines are recomputed from the fields on each call instead of being updated
                // incrementally, so hand toggles that empty a line also drop it from linien.
                var alle = Linien(groesse);
                var jetzt = new HashSet<int>();
                for (int i = 0; i < alle.Count; i++)
                {
                    // This local voll only covers line i. The size check keeps an empty or
                    // mismatched board from indexing past felder.
                    bool voll = felder.Count == groesse * groesse
                        && alle[i].All(k => felder[k].erledigt);
                    if (voll) jetzt.Add(i);
                }
                foreach (var i in jetzt)
                    // Neu ist, was vorher noch nicht voll war
                    if (!linien.Contains(i)) neu.Add(i);
                linien = jetzt;
                // Requiring laeuft means Beenden resets the field voll to false.
                bool jetztVoll = laeuft && felder.Count > 0 && felder.All(f => f.erledigt);
                // Das große BINGO kommt nur bei der ersten Vollmeldung.
                gross = jetztVoll && !voll;
                voll = jetztVoll;
                // A newly full line always forces an immediate send, even for a plain count.
                if (neu.Count > 0) sofort = true;
            }
            if (gross) StreamStory.Merken("bingo", "");
            // The save is queued on every change; Speicherstand builds its content when the
            // delayed write fires, so it stores the latest state.
            Spiele.SpaeterSpeichern(Datei, Speicherstand);
            if (sofort) melden.Jetzt(); else melden.Spaeter();
        }

        public static Dictionary<string, object> Objekt()
        {
            // Builds new lists under the lock, so the sent or saved snapshot cannot change while
            // it is serialized. This feeds both melden and Speicherstand.
            lock (sperre) return new Dictionary<string, object>
            {
                ["laeuft"] = laeuft,
                ["groesse"] = groesse,
                ["voll"] = voll,
                ["felder"] = felder.Select(f => (object)new Dictionary<string, object>
                {
                    // stand is capped at ziel for display, so a manually completed field never
                    // shows more than its target.
                    ["art"] = f.art,
                    ["ziel"] = f.ziel,
                    ["stand"] = Math.Min(f.stand, f.ziel),
                    ["text"] = f.text,
                    ["erledigt"] = f.erledigt,
                }).ToList(),
                ["linien"] = linien.OrderBy(x => x).Cast<object>().ToList(),
                ["neu"] = neu.Cast<object>().ToList()
            };
        }
        static object Speicherstand()
        {
            var o = Objekt();
            o.Remove("neu"); // eine flüchtige Meldung, keine gespeicherte
            return o;
        }

        /// <summary>
        /// Batched sends go out 300 ms after the last change; Jetzt sends at once.
        /// </summary>
        static readonly Spiele.Buendel melden =
            new Spiele.Buendel("bingo", Objekt, 300);

        public static void Laden()
        {
            var o = Spiele.Laden(Datei); if (o == null) return;
            lock (sperre)
            {
                laeuft = Json.Hole(o, "laeuft") is bool b && b;
                int g = (int)(Json.Zahl(Json.Hole(o, "groesse")) ?? 3);
                // Any saved size other than 4 falls back to 3.
                groesse = g == 4 ? 4 : 3;  // nur 3 oder 4
                // Up to 16 entries are read, the largest board. Entries that are not objects are
                // skipped, and ziel and stand are clamped to 1..100000 and 0..100000.
                felder = (Json.Hole(o, "felder") as System.Collections.IEnumerable ?? new object[0])
                    .OfType<Dictionary<string, object>>().Take(16)
                    .Select(x => new Feld {
                        art = BingoFeld.Arten.Contains(Json.Str(x, "art")) ? Json.Str(x, "art") : "eigene",
                        ziel = (int)Math.Max(1, Math.Min(100000, Json.Zahl(Json.Hole(x, "ziel")) ?? 1)),
                        stand = (int)Math.Max(0, Math.Min(100000, Json.Zahl(Json.Hole(x, "stand")) ?? 0)),
                        text = Ereignis.Saeubern(Json.Str(x, "text") ?? "", 40),
                        erledigt = Json.Hole(x, "erledigt") is bool e && e
                    }).ToList();
                // Ein Blatt von Hand so geändert, dass es nicht passt, ist kaputt.
                if (felder.Count != groesse * groesse) { laeuft = false; felder.Clear(); }
                // Full lines go straight into linien with neu left untouched, so a reload does not
                // announce old lines as new.
                var alle = Linien(groesse);
                linien = new HashSet<int>(Enumerable.Range(0, alle.Count)
                    .Where(i => felder.Count > 0 && alle[i].All(k => felder[k].erledigt)));
                // Unlike Aenderung, this does not require laeuft, so a finished board that was
                // stopped reloads with voll set.
                voll = felder.Count > 0 && felder.All(f => f.erledigt);
            }
        }
    }
}

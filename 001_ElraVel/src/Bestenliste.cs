/*
 * Records support events per viewer in two tables, one for the current calendar month and one for
 * the session, and answers ranking queries from them. Merken turns an event into a scoring action
 * and applies it to both tables under one lock. Rangliste reads one table and ranks it by the
 * value Wert computes. MonatPruefen runs before every read and write, so the month table is
 * cleared lazily at the first access after a month change. Each change goes through Aenderung,
 * which debounces a save to bestenliste.json and a broadcast; Laden and Speichern carry both
 * tables and the month key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace ElraVel
{
    /// <summary>
    /// Eine Zeile der Bestenliste.
    /// </summary>
    public class BestenEintrag
    {
        public string name = "", plattform = "test";
        /// <summary>
        /// anzahl counts every accepted event of any kind; the other fields are running totals for
        /// their own kinds.
        /// </summary>
        public double bits, subs, diamanten, geschenke, anzahl;
        /// <summary>
        /// Keyed by currency code; events without a currency add to the "" entry, which Wert adds
        /// to every currency.
        /// </summary>
        public Dictionary<string, double> spenden = new Dictionary<string, double>();
    }

    /// <summary>
    /// Bestenliste: Wer die Top-Unterstützer sind.
    ///
    /// Läuft die ganze Zeit im Hintergrund mit und ist also keine Seiten-Eigenheit: Das Monats­overlay zeigt sie,
    /// "Aktuelle Sitzung" zählt nur ab dem Start des Programms, und zurückgesetzt wird nur
    /// der Monat beim Monatswechsel, die Sitzung beim nächsten Start.
    /// </summary>
    public static class Bestenliste
    {
        /// <summary>
        /// Ranking kinds Rangliste accepts; anything else falls back to "bits", and "tiktok" ranks
        /// by diamanten, not by gift count.
        /// </summary>
        public static readonly string[] Arten = { "bits", "subs", "spenden", "tiktok", "anzahl" };

        /// <summary>
        /// Per-table cap: once reached, new names are ignored, but rows that already exist keep
        /// counting.
        /// </summary>
        public const int MaxEintraege = 5000;

        private static readonly object sperre = new object();

        /// <summary>
        /// Clock read by MonatPruefen; replacing it changes when the month table rolls over.
        /// </summary>
        public static Func<DateTimeOffset> Jetzt = () => DateTimeOffset.Now;

        /// <summary>
        /// Month key that monatDaten belongs to; its first value comes from the system clock, not
        /// from Jetzt.
        /// </summary>
        private static string monat = MonatVon(DateTimeOffset.Now);
        private static Dictionary<string, BestenEintrag> monatDaten = new Dictionary<string, BestenEintrag>();
        private static Dictionary<string, BestenEintrag> sitzungDaten = new Dictionary<string, BestenEintrag>();

        /// <summary>
        /// One-shot timers, created lazily in Aenderung and re-armed on every change.
        /// </summary>
        private static System.Threading.Timer speicherTimer, verteilTimer;

        private static string Datei
        {
            get { return Path.Combine(Speicher.Ordner, "bestenliste.json"); }
        }

        private static string MonatVon(DateTimeOffset t)
        {
            // The invariant culture keeps the key as four-digit year, hyphen, two-digit month on
            // any machine, so a plain string comparison detects a new month.
            return t.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        }

        /// <summary>Ein Ereignis nachtragen. Test- und Wiederholungsereignisse werden verworfen.</summary>
        public static void Merken(Dictionary<string, object> a)
        {
            // A missing or non-boolean flag counts as false, so only an explicit true drops the
            // event.
            if (Json.Hole(a, "test") as bool? == true) return;
            if (Json.Hole(a, "wiederholung") as bool? == true) return;

            string art = Json.Str(a, "art"), name = Json.Str(a, "name");
            if (string.IsNullOrWhiteSpace(name)) return;

            // A missing, unreadable or negative amount becomes 0.
            double menge = Math.Max(0, Json.Zahl(Json.Hole(a, "menge")) ?? 0);

            // Was dieses Ereignis an Pluspunkten bringt – genau so, wie die Rangliste später misst.
            Action<BestenEintrag> punkt;
            // Unknown kinds return here before any state is touched, so they neither raise anzahl
            // nor trigger a save.
            switch (art)
            {
                case "bits":
                    // Bits are rounded to whole numbers, e.g. 99.6 becomes 100.
                    punkt = e => e.bits += Math.Round(menge);
                    break;
                case "sub":
                case "resub":
                case "mitglied":
                    punkt = e => e.subs += 1;
                    break;
                case "geschenk":
                    // Ein Geschenkpaket zählt wie die Subs darin.
                    punkt = e => e.subs += Math.Max(1, Math.Round(menge));
                    break;
                case "superchat":
                case "spende":
                {
                    // The currency is captured once per event; without one, the amount goes into
                    // the "" bucket.
                    string w = Json.Str(a, "waehrung") ?? "";
                    // The sum is rounded to cents on every addition, e.g. 0.10 + 0.20 is stored as
                    // 0.3.
                    punkt = e => { double cur; e.spenden.TryGetValue(w, out cur); e.spenden[w] = Math.Round(cur + menge, 2); };
                    break;
                }
                case "geschenk-tiktok":
                {
                    // A missing diamond value counts as 0; the gift count still rises by at least
                    // 1.
                    double dia = Math.Round(Ereignis.Grenzwert(Json.Hole(a, "diamanten")) ?? 0);
                    punkt = e => { e.diamanten += dia; e.geschenke += Math.Max(1, Math.Round(menge)); };
                    break;
                }
                default:
                    return;
            }

            string plattform = Json.Str(a, "plattform") ?? "test";
            // Platform plus trimmed, lowercased name forms the key, so " Foo" and "foo" on one
            // platform share a row, while the same name on another platform gets its own.
            string schluessel = plattform + ":" + name.Trim().ToLowerInvariant();

            lock (sperre)
            {
                // The rollover check runs first, so an event after a month change lands in a fresh
                // month table.
                MonatPruefen();
                // The same event is applied to both tables, and the cap is checked per table, so a
                // viewer can appear in the session but not in the month.
                foreach (var daten in new[] { monatDaten, sitzungDaten })
                {
                    BestenEintrag e;
                    if (!daten.TryGetValue(schluessel, out e))
                    {
                        // continue skips only this table; the other table still counts the event.
                        if (daten.Count >= MaxEintraege) continue;      // gedeckelt
                        e = new BestenEintrag { name = name.Trim(), plattform = plattform };
                        daten[schluessel] = e;
                    }
                    // The key ignores case, so the stored display name follows the most recent
                    // spelling.
                    e.name = name.Trim();                               // zuletzt benutzter Anzeigename gewinnt
                    punkt(e);
                    e.anzahl += 1;
                }
            }
            // Runs after the lock is released and schedules the delayed save and broadcast.
            Aenderung();
        }

        /// <summary>Neue Sitzung – sie beginnt mit jedem Neustart neu.</summary>
        public static void SitzungNeu()
        {
            lock (sperre)
            {
                // The table is swapped for a new one; the month table stays as it is.
                sitzungDaten = new Dictionary<string, BestenEintrag>();
            }
            Aenderung();
        }

        /// <summary>Hat der Monat gewechselt? Dann die Monatsdaten leeren.</summary>
        private static void MonatPruefen()
        {
            string jetzt = MonatVon(Jetzt());
            // Any difference counts as a change, including a clock set backwards.
            if (jetzt == monat) return;
            monat = jetzt;
            monatDaten = new Dictionary<string, BestenEintrag>();
        }

        /// <summary>Der Wert, nach dem eingestuft wird. Bei Spenden gäbe es mehrere Währungen – hier die angefragte.</summary>
        public static double Wert(BestenEintrag e, string art, string waehrung)
        {
            switch (art)
            {
                case "subs": return e.subs;
                case "tiktok": return e.diamanten;
                case "anzahl": return e.anzahl;
                case "spenden":
                    double a, b;
                    // A null currency means EUR; e.g. {"EUR":5, "":2.5, "USD":3} gives 7.5 for
                    // EUR, and the USD entry is not counted.
                    e.spenden.TryGetValue(waehrung ?? "EUR", out a);
                    e.spenden.TryGetValue("", out b);       // Plattformen ohne Währung tragen alles zusammen
                    return Math.Round(a + b, 2);
                default: return e.bits;
            }
        }

        /// <summary>Die besten Plätze, höchstens zehn.</summary>
        public static Dictionary<string, object> Rangliste(string zeitraum, string art, string waehrung, int anzahl)
        {
            // Inputs are normalised: unknown kind becomes "bits", any period other than "monat"
            // becomes the session, and the count is clamped to 1..10, e.g. 0 becomes 1 and 50
            // becomes 10.
            if (Array.IndexOf(Arten, art) < 0) art = "bits";
            zeitraum = zeitraum == "monat" ? "monat" : "sitzung";
            waehrung = Ereignis.Waehrung(waehrung) ?? "EUR";
            anzahl = Math.Max(1, Math.Min(10, anzahl));

            List<Dictionary<string, object>> zeilen;
            string mon;
            lock (sperre)
            {
                // A query after a month change clears the table first, so it returns an empty
                // month rather than last month's data.
                MonatPruefen();
                mon = monat;
                var daten = zeitraum == "monat" ? monatDaten : sitzungDaten;
                // Rows with value 0 are left out; ties are broken by name, ignoring case. The list
                // is built inside the lock, so the tables cannot change while it is being
                // enumerated.
                zeilen = daten.Values
                    .Select(e => new { e, v = Wert(e, art, waehrung) })
                    .Where(x => x.v > 0)
                    .OrderByDescending(x => x.v)
                    .ThenBy(x => x.e.name, StringComparer.OrdinalIgnoreCase)
                    .Take(anzahl)
                    .Select(x => new Dictionary<string, object>
                    {
                        { "name", x.e.name },
                        { "plattform", x.e.plattform },
                        { "wert", x.v },
                    })
                    .ToList();
            }

            // The currency is reported only for the "spenden" kind; the month key is returned for
            // both periods.
            return new Dictionary<string, object>
            {
                { "zeitraum", zeitraum },
                { "art", art },
                { "waehrung", art == "spenden" ? waehrung : null },
                { "monat", mon },
                { "eintraege", zeilen },
            };
        }

        // ---------- Änderung ----------

        private static void Aenderung()
        {
            lock (sperre)
            {
                if (speicherTimer == null) speicherTimer = new System.Threading.Timer(_ => Speichern(), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                // Re-arming pushes the due time back, so a burst of events leads to one save 2 s
                // after the last one.
                speicherTimer.Change(2000, System.Threading.Timeout.Infinite);
                if (verteilTimer == null) verteilTimer = new System.Threading.Timer(_ => Zentrale.Senden("bestenliste", new Dictionary<string, object>()), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                // The broadcast fires 1 s after the last change and carries an empty payload.
                verteilTimer.Change(1000, System.Threading.Timeout.Infinite);
            }
        }

        // ---------- Laden/Speichern ----------

        public static void Laden()
        {
            try
            {
                if (Speicher.Aus || !File.Exists(Datei)) return;
                // The serializer's length limit is raised to 16 MiB so large tables can be read.
                var ser = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
                var wurzel = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(Datei, Encoding.UTF8));

                Func<string, Dictionary<string, BestenEintrag>> lies = feld =>
                {
                    var dict = new Dictionary<string, BestenEintrag>();
                    // A missing or non-list field yields an empty table.
                    var liste = Json.Hole(wurzel, feld) as System.Collections.IEnumerable;
                    if (liste == null) return dict;
                    foreach (var o in liste.OfType<Dictionary<string, object>>())
                    {
                        if (dict.Count >= MaxEintraege) break;      // gedeckelt
                        var e = ser.ConvertToType<BestenEintrag>(o);
                        if (e == null || string.IsNullOrWhiteSpace(e.name)) continue;
                        // The name is passed through Ereignis.Saeubern and unknown platforms
                        // become "test" before the key is built, so the key uses the same
                        // platform:lowercase form as Merken.
                        e.name = Ereignis.Saeubern(e.name, 40);
                        e.plattform = Ereignis.Plattformen.Contains(e.plattform) ? e.plattform : "test";
                        // Stored rows may lack donations; replacing null keeps Merken and Wert
                        // from ever seeing a null dictionary.
                        if (e.spenden == null) e.spenden = new Dictionary<string, double>();
                        // If two rows share a key, the later row overwrites the earlier one.
                        dict[e.plattform + ":" + e.name.ToLowerInvariant()] = e;
                    }
                    return dict;
                };

                lock (sperre)
                {
                    var m = Json.Str(wurzel, "monat");
                    monatDaten = lies("monatDaten");
                    sitzungDaten = lies("sitzung");
                    // The tables are restored before the stored month is applied, so MonatPruefen
                    // compares the file's month and clears the month table if the file comes from
                    // an earlier month; a missing month keeps the current key.
                    monat = m ?? monat;
                    MonatPruefen();
                }
            }
            catch (Exception e) { Protokoll.Schreibe("Bestenliste laden: " + e.Message); }
        }

        public static void Speichern()
        {
            if (Speicher.Aus) return;
            try
            {
                Directory.CreateDirectory(Speicher.Ordner);
                string text;
                lock (sperre)
                {
                    // The tables are serialized inside the lock to get a consistent snapshot,
                    // while the disk write happens outside it.
                    var ser = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
                    text = ser.Serialize(new Dictionary<string, object>
                    {
                        { "monat", monat },
                        { "monatDaten", monatDaten.Values.ToList() },
                        { "sitzung", sitzungDaten.Values.ToList() },
                    });
                }
                // The full text goes to a temporary file first, and the old file is swapped out
                // only after that write has finished.
                string tmp = Datei + ".tmp";
                File.WriteAllText(tmp, text, new UTF8Encoding(false));
                if (File.Exists(Datei)) File.Replace(tmp, Datei, null);
                else File.Move(tmp, Datei);
            }
            catch (Exception e) { Protokoll.Schreibe("Bestenliste speichern: " + e.Message); }
        }
    }
}

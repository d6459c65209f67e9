/*
 * Keeps, per calendar day, a pair of [sampled minutes, summed viewers] in a sorted in-memory map
 * that is loaded lazily from a JSON file on first use. Probe adds one sample, drops days older
 * than 60 days and re-arms a one-shot timer so that a burst of samples leads to a single write two
 * seconds after the last one. Kopie hands out a deep copy for readers such as the Affiliate
 * calculation. All access to the map goes through one lock, including the save, which runs on the
 * timer's thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ElraVel
{
    // Je Tag die gezählten Stream-Minuten und die Summe der gemeldeten Zuschauer,
    // als Datengrundlage für den Affiliate-Fortschritt. GlowCast merkt sich selbst,
    // wann wie viele Zuschauer da waren.
    public static class TwitchTage
    {
        // länger brauchen wir die Tage nicht, die ältesten Probedaten fallen weg
        public const int Aufbewahren = 60;

        private static readonly object sperre = new object();
        /// <summary>
        /// Null until Laden first runs.
        /// </summary>
        private static SortedDictionary<string, double[]> tage;

        private static System.Threading.Timer speicherTimer;

        private static string Datei
        {
            get { return Path.Combine(Speicher.Ordner, "twitch-tage.json"); }
        }

        // Eine Probe zählt eine Minute und die Zuschauerzahl zum Tag dazu.
        // Gespeichert wird kurz darauf gebündelt.
        public static void Probe(int zuschauer, DateTime jetzt)
        {
            // Out-of-range counts are ignored without adding a minute.
            if (zuschauer < 0 || zuschauer > 100000000) return;
            string tag = jetzt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            lock (sperre)
            {
                Laden();
                double[] werte;
                if (!tage.TryGetValue(tag, out werte)) tage[tag] = werte = new double[2];
                werte[0]++;
                werte[1] += zuschauer;
                // Keys strictly before the limit are removed, so the day exactly 60 days back is
                // still kept; ToList lets the map change while it is being cleared.
                string grenze = jetzt.AddDays(-Aufbewahren).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                foreach (string alt in tage.Keys.Where(k => string.CompareOrdinal(k, grenze) < 0).ToList())
                    tage.Remove(alt);
            }
            if (Speicher.Aus) return;
            if (speicherTimer == null)
                speicherTimer = new System.Threading.Timer(_ => Speichern(), null, Timeout.Infinite, Timeout.Infinite);
            // Each probe pushes the save to two seconds later, so steady probes less than two
            // seconds apart keep postponing it.
            speicherTimer.Change(2000, Timeout.Infinite);
        }

        public static Dictionary<string, double[]> Kopie()
        {
            lock (sperre)
            {
                Laden();
                // The arrays are cloned so callers cannot change the stored values.
                return tage.ToDictionary(kv => kv.Key, kv => (double[])kv.Value.Clone());
            }
        }

        private static void Laden()
        {
            if (tage != null) return;
            // The map is assigned before the file is read, so a missing or broken file leaves it
            // empty and loading is not tried again.
            tage = new SortedDictionary<string, double[]>(StringComparer.Ordinal);
            try
            {
                if (Speicher.Aus || !File.Exists(Datei)) return;
                Dictionary<string, object> daten = Json.Objekt(File.ReadAllText(Datei, Encoding.UTF8));
                foreach (KeyValuePair<string, object> eintrag in daten)
                {
                    System.Collections.IList werte = eintrag.Value as System.Collections.IList;
                    DateTime datum;
                    if (werte == null || werte.Count != 2 ||
                        !DateTime.TryParseExact(eintrag.Key, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out datum))
                        continue;
                    double? minuten = Json.Zahl(werte[0]);
                    double? summe = Json.Zahl(werte[1]);
                    // Minutes must fit in one day (0 to 1440) and the sum must not be negative.
                    if (minuten.HasValue && summe.HasValue && minuten >= 0 && minuten <= 1440 && summe >= 0)
                        tage[eintrag.Key] = new double[] { minuten.Value, summe.Value };
                }
            }
            catch (Exception ex) { Protokoll.Schreibe("Twitch-Tage laden: " + ex.Message); }
        }

        private static void Speichern()
        {
            if (Speicher.Aus) return;
            try
            {
                string text;
                lock (sperre)
                {
                    // Only the serialisation happens under the lock; the slower file writing runs
                    // outside it.
                    text = Json.Text(tage.ToDictionary(kv => kv.Key, kv => (object)new List<object> { kv.Value[0], kv.Value[1] }));
                }
                Directory.CreateDirectory(Speicher.Ordner);
                string temp = Datei + ".tmp";
                File.WriteAllText(temp, text, new UTF8Encoding(false));
                // Writing to a temporary file first means an interrupted write leaves the previous
                // file intact; the first save just moves it into place.
                if (File.Exists(Datei)) File.Replace(temp, Datei, null);
                else File.Move(temp, Datei);
            }
            catch (Exception ex) { Protokoll.Schreibe("Twitch-Tage speichern: " + ex.Message); }
        }
    }
}

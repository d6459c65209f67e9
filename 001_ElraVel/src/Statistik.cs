using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace ElraVel {
    /// <summary>
    /// Sitzungs-Statistik: jeder abgeschlossene Stream bekommt einen Eintrag
    /// (start, ende, minuten, zuschauer, spenden, summen). Die letzten Max Streams bleiben
    /// in statistik.json, Älteres fällt weg. Nur die letzten MitVerlauf Streams behalten
    /// zusätzlich ihren „verlauf“.
    /// </summary>
    public static class Statistik {
        /// Die letzten soviel Streams - alles Ältere fällt weg. Die Obergrenze der Datei.
        public const int Max = 500;
        /// Die letzten soviel Streams behalten ihren „verlauf“.
        public const int MitVerlauf = 20;
        static List<Dictionary<string, object>> liste;
        static bool geladen;
        static readonly object sperre = new object();
        /// Wird nach jeder Änderung gemeldet - damit die Auswertung mitzieht, auch wenn sie
        /// gerade offen steht.
        public static event Action Geaendert;

        static string Datei { get { return Path.Combine(Speicher.Ordner, "statistik.json"); } }

        /// Alle gespeicherten Streams, älteste zuerst. Kopien - was die Auswertung liest
        /// oder löscht, verfälscht nicht die Datei.
        public static List<Dictionary<string, object>> Liste() {
            // Each entry is copied one level deep. Nested objects such as "spenden" or "summen"
            // are still shared with the stored list.
            lock (sperre) { Laden(); return liste.Select(x => new Dictionary<string, object>(x)).ToList(); }
        }

        /// Nimmt einen abgeschlossenen Stream auf, kürzt auf Max Einträge und speichert.
        public static void Archivieren(Dictionary<string, object> eintrag) {
            if (eintrag == null) return;
            lock (sperre) {
                Laden();
                liste.Add(eintrag);
                while (liste.Count > Max) liste.RemoveAt(0);
                // Nur die letzten MitVerlauf behalten ihren „verlauf“.
                for (var i = 0; i < liste.Count - MitVerlauf; i++) liste[i].Remove("verlauf");
                Speichern();
            }
            // Reported outside the lock so a handler that calls Liste() again cannot block on
            // sperre.
            Melden();
        }

        /// Löscht alle gespeicherten Streams.
        public static void Leeren() {
            // Replaces the list without loading first, so a later Laden does not bring back the
            // old file.
            lock (sperre) { liste = new List<Dictionary<string, object>>(); geladen = true; Speichern(); }
            Melden();
        }

        static void Melden() {
            var h = Geaendert;
            // Reading into a local first keeps a handler removed at the same moment from causing a
            // null call. A faulty handler must not break the archiving.
            if (h != null) { try { h(); } catch (Exception) { } }
        }

        static void Laden() {
            // The file is read once per process after a successful load. After that the list in
            // memory is the truth; a file that could not be read is tried again on the next call.
            if (geladen) return;
            if (liste == null) liste = new List<Dictionary<string, object>>();
            try {
                if (Speicher.Aus || !File.Exists(Datei)) { geladen = true; return; }
                var w = Json.Hole(Json.Objekt(File.ReadAllText(Datei, Encoding.UTF8)), "sitzungen") as IList;
                var neu = new List<Dictionary<string, object>>();
                if (w != null) foreach (var x in w) {
                    var d = x as Dictionary<string, object>;
                    // Entries without "start" are dropped, since Start and the CSV need it to
                    // place the stream.
                    if (d != null && Json.Str(d, "start") != null) neu.Add(d);
                }
                neu.AddRange(liste);
                liste = neu;
                while (liste.Count > Max) liste.RemoveAt(0);
                geladen = true;
            }
            catch (Exception ex) {
                Protokoll.Schreibe("Statistik laden: " + ex.Message);
                // Only a file that can't be read right now is tried again; one that reads but
                // can't be parsed is replaced by the next save.
                geladen = !(ex is IOException || ex is UnauthorizedAccessException);
            }
        }

        static void Speichern() {
            if (Speicher.Aus || !geladen) return;
            try {
                Directory.CreateDirectory(Speicher.Ordner);
                // The file is written next to the target first and then swapped in. Move is used
                // only for the first save, because Replace needs an existing target.
                var tmp = Datei + ".tmp";
                File.WriteAllText(tmp, Json.Text(new Dictionary<string, object> { ["sitzungen"] = liste }),
                    new UTF8Encoding(false));
                // Replace tauscht atomar - die Datei ist nie halb geschrieben, auch bei Absturz nicht.
                if (File.Exists(Datei)) File.Replace(tmp, Datei, null); else File.Move(tmp, Datei);
            }
            catch (Exception ex) { Protokoll.Schreibe("Statistik speichern: " + ex.Message); }
        }

        //============================ Streams lesen ============================

        // Die Auswertung liest jeden Stream aus rohen JSON-Objekten - einzeln und in der
        // Zusammenfassung. Hier sind die Wege zu den Feldern, damit die Werte überall gleich
        // gelesen werden.

        /// Die Felder, die im Vergleich gegenübergestellt werden.
        public static readonly string[] Felder = new[] { "zuschauerSpitze", "follower", "subs", "chat", "spenden", "bits", "raids", "tiktok" };

        public static DateTimeOffset? Start(Dictionary<string, object> e) {
            DateTimeOffset o; var s = Json.Str(e, "start");
            return s != null && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out o) ? (DateTimeOffset?)o : null;
        }
        public static double Minuten(Dictionary<string, object> e) { var n = Json.Zahl(Json.Hole(e, "minuten")); return Math.Max(0, n ?? 0); }
        /// Die Spenden einer Sitzung je Währung, nur positive Beträge. "" = ohne Währung.
        public static Dictionary<string, double> Spenden(Dictionary<string, object> e) {
            var h = new Dictionary<string, double>();
            var sp = Json.Hole(e, "spenden") as Dictionary<string, object>;
            if (sp != null) foreach (var kv in sp) { var v = Json.Zahl(kv.Value); if (v != null && v > 0) h[kv.Key] = v.Value; }
            return h;
        }
        /// Die Währung, die insgesamt am meisten Spenden gebracht hat - die Hauptspalte im CSV.
        public static string HauptWaehrung(IEnumerable<Dictionary<string, object>> eintraege) {
            var h = new Dictionary<string, double>();
            foreach (var e in eintraege) foreach (var kv in Spenden(e)) { if (kv.Key == "") continue; double s; h.TryGetValue(kv.Key, out s); h[kv.Key] = s + kv.Value; }
            // Without any donation with a currency, EUR is used as the header. Amounts without a
            // currency never decide the main currency.
            return h.Count == 0 ? "EUR" : h.OrderByDescending(x => x.Value).First().Key;
        }
        /// Der Wert eines Feldes aus einer Sitzung: Spitze und Chat direkt, Spenden in der
        /// angegebenen Währung (plus Beträge ohne Währung), alles andere aus den Summen.
        public static double Wert(Dictionary<string, object> e, string feld, string waehrung) {
            if (feld == "zuschauerSpitze" || feld == "chat") { var n = Json.Zahl(Json.Hole(e, feld)); return Math.Max(0, n ?? 0); }
            // Amounts without a currency are added to every requested currency. For example, 5 EUR
            // plus 2 with no currency gives 7.00.
            if (feld == "spenden") { var sp = Spenden(e); double a; sp.TryGetValue(waehrung ?? "EUR", out a); double d; sp.TryGetValue("", out d); return Math.Round(a + d, 2); }
            // Other fields come from the nested "summen" object, read through the dotted path.
            var s = Json.Zahl(Json.Hole(e, "summen." + feld));
            return Math.Max(0, s ?? 0);
        }

        /// CSV fürs Tabellenprogramm: Semikolon als Trenner, Punkt als Dezimalzeichen,
        /// Schutz vor Formelzeichen am Anfang. „Spenden“ in der Hauptwährung, dazu alle
        /// Spenden je Währung als Text in „Spenden (alle)“.
        public static string Csv(List<Dictionary<string, object>> eintraege) {
            var haupt = HauptWaehrung(eintraege);
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(";", new[] { "Start", "Ende", "Minuten", "Zuschauer (Spitze)", "Follower", "Subs",
                "Raids", "Raid-Zuschauer", "Bits", "Kanalpunkte", "TikTok-Geschenke", "Diamanten", "Likes", "Chat", "Spenden " + haupt, "Spenden (alle)" }));
            foreach (var e in eintraege) {
                var alle = Spenden(e).Select(kv => kv.Value.ToString("0.##", CultureInfo.InvariantCulture) + (kv.Key == "" ? "" : " " + kv.Key));
                var zeile = new List<string> { Json.Str(e, "start") ?? "", Json.Str(e, "ende") ?? "",
                    Zahl(Minuten(e)), Zahl(Wert(e, "zuschauerSpitze", haupt)), Zahl(Wert(e, "follower", haupt)), Zahl(Wert(e, "subs", haupt)),
                    Zahl(Wert(e, "raids", haupt)), Zahl(Wert(e, "raidZuschauer", haupt)), Zahl(Wert(e, "bits", haupt)),
                    Zahl(Wert(e, "kanalpunkte", haupt)), Zahl(Wert(e, "tiktok", haupt)), Zahl(Wert(e, "diamanten", haupt)),
                    Zahl(Wert(e, "likes", haupt)), Zahl(Wert(e, "chat", haupt)), Wert(e, "spenden", haupt).ToString("0.00", CultureInfo.InvariantCulture),
                    string.Join(" + ", alle) };
                sb.AppendLine(string.Join(";", zeile.Select(Feld)));
            }
            return sb.ToString();
        }
        static string Zahl(double v) { return v.ToString("0", CultureInfo.InvariantCulture); }
        static string Feld(string s) {
            // A cell starting with =, +, - or @ gets a leading apostrophe so the spreadsheet shows
            // it as text instead of running it as a formula. This also applies to negative
            // numbers, which the values here never are.
            if (s.Length > 0 && "=+-@".IndexOf(s[0]) >= 0) s = "'" + s;
            // Quotes only when needed: a semicolon, quote or line break would otherwise split the
            // cell. Inner quotes are doubled, e.g. a"b becomes "a""b".
            if (s.IndexOfAny(new[] { ';', '"', '\n', '\r' }) < 0) return s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        //============================ Twitch-Zuschauer ============================

        /// Ob der Twitch-Kanal bei der letzten Abfrage live war.
        public static bool TwitchLive { get; private set; }
        static Timer takt;
        static int laeuft;
        /// Die Pause zwischen zwei Abfragen in Millisekunden.
        public static int TwitchMs = 60000;
        /// <summary>
        /// The first query runs 10 s after start. TwitchMs is read only here, so a change takes
        /// effect only after Stoppen and Starten.
        /// </summary>
        public static void Starten() { if (takt == null) takt = new Timer(delegate { TwitchAbfragen(); }, null, 10000, Statistik.TwitchMs); }
        public static void Stoppen() { if (takt != null) { takt.Dispose(); takt = null; } }

        /// <summary>
        /// async void because the timer callback cannot await. Every exception must be caught
        /// inside, since an escaping one would take down the process from a pool thread.
        /// </summary>
        async static void TwitchAbfragen() {
            // Only one query runs at a time: if the previous one is still awaiting Twitch when the
            // timer fires again, this tick is skipped. The finally block resets the flag so the
            // next tick can run.
            if (Interlocked.Exchange(ref laeuft, 1) == 1) return;
            try {
                var konto = TwitchKonto.Konto; if (!TwitchKonto.Verfuegbar || !konto.Angemeldet) return;
                var a = await konto.Helix(HttpMethod.Get, "/streams?user_id=" + Uri.EscapeDataString(konto.BenutzerId) + "&type=live", null);
                if (a.Key != 200) return;
                var daten = Json.Hole(a.Value, "data") as IList;
                // An empty "data" list means the channel is offline. A response other than 200
                // leaves the previous state unchanged.
                TwitchLive = daten != null && daten.Count > 0;
                var z = TwitchLive ? Json.Zahl(Json.Hole(daten[0], "viewer_count")) : 0;
                // Offline reports 0 viewers so the session doesn't keep the last live count.
                // Clamped to 0..1e8 before the int cast so a huge or negative number cannot
                // overflow.
                if (z != null) Zentrale.Sitzung.Zuschauer("twitch", (int)Math.Max(0, Math.Min(1e8, z.Value)));   // auch offline: dann 0 Zuschauer
                if (TwitchLive && z != null) TwitchTage.Probe((int)Math.Max(0, Math.Min(1e8, z.Value)), DateTime.Now);
            }
            catch (Exception ex) { Protokoll.Schreibe("Statistik: Twitch-Zuschauer nicht abrufbar: " + Anbindung.Kurz(ex)); }
            finally { Interlocked.Exchange(ref laeuft, 0); }
        }
    }
}

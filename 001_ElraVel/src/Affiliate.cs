/*
 * Checks a streamer's progress against fixed Affiliate thresholds and analyses one stream's
 * recorded history to produce coaching tips. Affiliate.Berechnen reads per-day pairs of [sampled
 * minutes, summed viewers] keyed "yyyy-MM-dd", the same shape TwitchTage keeps, and fills an
 * AffiliateStand whose properties compare each total to the constants. TwitchAbfragen supplies the
 * follower count and broadcaster type through two Helix calls. Auswertung.Verlauf cleans a raw
 * six-column history, and Auswertung.Berechnen derives the peak, the average, the busiest
 * ten-minute chat window and up to a few tips from it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ElraVel
{
    public class AffiliateStand
    {
        public string Status;
        /// <summary>
        /// -1 marks an unknown follower count, so FollowerOk stays false until a real count is set.
        /// </summary>
        public int Follower = -1;
        public double Minuten;
        public int Tage, TageMitZuschauern;

        public bool FollowerOk { get { return Follower >= Affiliate.Follower; } }
        public bool MinutenOk { get { return Minuten >= Affiliate.Minuten; } }
        public bool TageOk { get { return Tage >= Affiliate.Tage; } }
        public bool ZuschauerOk { get { return TageMitZuschauern >= Affiliate.TageMitZuschauern; } }
        /// <summary>
        /// True only when all four thresholds are met at once.
        /// </summary>
        public bool Erfuellt { get { return FollowerOk && MinutenOk && TageOk && ZuschauerOk; } }
    }

    // Der Affiliate-Fortschritt in einem Fenster von 30 Tagen: mindestens 240 Minuten
    // gestreamt, an mindestens 4 verschiedenen Tagen, an mindestens 4 Tagen im Schnitt
    // 3 Zuschauer und 25 Follower.
    public static class Affiliate
    {
        public const int Follower = 25;
        public const int Minuten = 240;
        public const int Tage = 4;
        public const int TageMitZuschauern = 4;
        public const int Fenster = 30;
        public const double Zuschauer = 3.0;

        // Der Stand aus den gespeicherten Tagen, die im Fenster bis heute liegen.
        public static AffiliateStand Berechnen(Dictionary<string, double[]> tage, DateTime heute, int follower, string status)
        {
            AffiliateStand stand = new AffiliateStand();
            stand.Follower = follower;
            stand.Status = status;
            DateTime tag = heute.Date;
            // With Fenster 30, the start is 29 days before today, so the window covers 30 calendar
            // days including today.
            DateTime anfang = tag.AddDays(1 - Fenster);
            string von = anfang.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            string bis = tag.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            foreach (KeyValuePair<string, double[]> eintrag in tage)
            {
                // Ordinal string comparison matches date order because the keys are fixed-width,
                // zero-padded "yyyy-MM-dd".
                if (string.CompareOrdinal(eintrag.Key, von) < 0 || string.CompareOrdinal(eintrag.Key, bis) > 0) continue;
                // Skipping days without minutes also keeps the division below from dividing by
                // zero.
                if (eintrag.Value[0] <= 0) continue;
                stand.Minuten += eintrag.Value[0];
                stand.Tage++;
                // Summed viewers over minutes gives the day's average: 120 minutes with a sum of
                // 420 is 3.5, which reaches 3 and counts.
                if (eintrag.Value[1] / eintrag.Value[0] >= Zuschauer) stand.TageMitZuschauern++;
            }
            return stand;
        }

        // Follower-Anzahl und Broadcaster-Typ des angemeldeten Kontos. Ohne
        // Anmeldung kommt (-1, null) zurück.
        public static async Task<KeyValuePair<int, string>> TwitchAbfragen()
        {
            TwitchKonto k = TwitchKonto.Konto;
            // (-1, null) is the not-logged-in answer, kept apart from a failed request, which can
            // still return a count.
            if (!TwitchKonto.Verfuegbar || !k.Angemeldet) return new KeyValuePair<int, string>(-1, null);
            string id = Uri.EscapeDataString(k.BenutzerId);
            int zahl = -1;
            string art = null;
            try
            {
                KeyValuePair<int, Dictionary<string, object>> antwort = await k.Helix(HttpMethod.Get,
                    "/channels/followers?broadcaster_id=" + id + "&first=1", null);
                double? anzahl = antwort.Key == 200 ? Json.Zahl(Json.Hole(antwort.Value, "total")) : null;
                if (anzahl.HasValue) zahl = (int)anzahl.Value;
                KeyValuePair<int, Dictionary<string, object>> nutzer = await k.Helix(HttpMethod.Get, "/users?id=" + id, null);
                System.Collections.IList daten = nutzer.Key == 200 ? Json.Hole(nutzer.Value, "data") as System.Collections.IList : null;
                // An empty string means the user was found without a type, while null means no
                // usable answer.
                if (daten != null && daten.Count > 0) art = Json.Str(daten[0], "broadcaster_type") ?? "";
            }
            catch (Exception ex) { Protokoll.Schreibe("Affiliate: Twitch nicht abrufbar: " + Anbindung.Kurz(ex)); }
            // If the second request throws, a follower count from the first one is still returned
            // with a null type.
            return new KeyValuePair<int, string>(zahl, art);
        }
    }

    public class AuswertungErgebnis
    {
        public double Minuten;
        public long Chat;
        /// <summary>
        /// -1 means no minute with viewers was recorded.
        /// </summary>
        public int Spitze = -1, SpitzeMinute = -1;
        public double Schnitt = -1;
        public int ChatFensterAnzahl;
        /// <summary>
        /// Stays -1 when no ten-minute window had any chat.
        /// </summary>
        public int ChatFensterMinute = -1;
        public int Follower, Raids;
        public DateTimeOffset? Start;
        public readonly List<string> Tipps = new List<string>();
    }

    public static class Auswertung
    {
        public const int MaxMinuten = 24 * 60;

        // Der Verlauf als Zahlenreihe, je Zeile sechs Werte [Minute, Zuschauer, Chat, ..., ..., Raid],
        // nach Minute sortiert. Zeilen mit fehlenden oder unplausiblen Werten fliegen raus.
        public static List<double[]> Verlauf(object roh)
        {
            List<double[]> zeilen = new List<double[]>();
            System.Collections.IEnumerable reihe = roh as System.Collections.IEnumerable;
            // A string is enumerable as characters, so it is rejected explicitly.
            if (reihe == null || roh is string) return zeilen;
            foreach (object zeile in reihe)
            {
                System.Collections.IList w = zeile as System.Collections.IList;
                if (w == null || w.Count < 6) continue;
                double[] sauber = new double[6];
                bool ok = true;
                for (int i = 0; i < 6 && ok; i++)
                {
                    double? wert = Json.Zahl(w[i]);
                    // The first missing, negative or oversized value drops the whole row.
                    if (wert == null || wert < 0 || wert > 1e9) { ok = false; break; }
                    sauber[i] = wert.Value;
                }
                // Minuten an und nach 24 Stunden kommen im Verlauf nicht vor
                if (ok && sauber[0] < MaxMinuten) zeilen.Add(sauber);
            }
            // OrderBy is stable, so rows sharing a minute keep their input order.
            return zeilen.OrderBy(w => w[0]).ToList();
        }

        public static AuswertungErgebnis Berechnen(Dictionary<string, object> eintrag)
        {
            AuswertungErgebnis ausgabe = new AuswertungErgebnis();
            if (eintrag == null) return ausgabe;
            ausgabe.Minuten = Statistik.Minuten(eintrag);
            ausgabe.Start = Statistik.Start(eintrag);
            double? chat = Json.Zahl(Json.Hole(eintrag, "chat"));
            ausgabe.Chat = (long)Math.Round(chat.HasValue ? chat.Value : 0);
            double? follower = Json.Zahl(Json.Hole(eintrag, "summen.follower"));
            ausgabe.Follower = (int)Math.Round(follower.HasValue ? follower.Value : 0);
            double? raids = Json.Zahl(Json.Hole(eintrag, "summen.raids"));
            ausgabe.Raids = (int)Math.Round(raids.HasValue ? raids.Value : 0);
            List<double[]> verlauf = Verlauf(Json.Hole(eintrag, "verlauf"));
            // The length is the larger of the recorded minutes and the last history minute plus
            // one: 50 minutes with a last row at minute 59 gives 60.
            int laenge = (int)Math.Max(ausgabe.Minuten, verlauf.Count > 0 ? verlauf[verlauf.Count - 1][0] + 1 : 0);
            // Minutes with zero viewers are left out so they don't pull the average or the peak
            // down.
            List<double[]> mitZahl = verlauf.Where(w => w[1] > 0).ToList();
            if (mitZahl.Count > 0)
            {
                // Ties on the viewer count go to the earliest minute.
                double[] hoch = mitZahl.OrderByDescending(w => w[1]).ThenBy(w => w[0]).First();
                ausgabe.Spitze = (int)hoch[1];
                ausgabe.SpitzeMinute = (int)hoch[0];
                ausgabe.Schnitt = Math.Round(mitZahl.Average(w => w[1]), 1);
            }
            // Chat je Minute, mehrere Zeilen zur selben Minute werden zusammengerechnet
            double[] je = new double[Math.Max(1, laenge)];
            foreach (double[] w in verlauf) if (w[0] < je.Length) je[(int)w[0]] += w[2];
            for (int von = 0; von < je.Length; von++)
            {
                // Windows near the end hold fewer than ten minutes; strict "greater than" keeps
                // the earliest window on ties.
                int summe = (int)je.Skip(von).Take(10).Sum();
                if (summe > ausgabe.ChatFensterAnzahl)
                {
                    ausgabe.ChatFensterAnzahl = summe;
                    ausgabe.ChatFensterMinute = von;
                }
            }
            // Mean viewers over minutes in [von, bis); -1 when no minute there has viewers.
            Func<int, int, double> mittel = (von, bis) =>
            {
                List<double[]> block = mitZahl.Where(w => w[0] >= von && w[0] < bis).ToList();
                return block.Count == 0 ? -1 : block.Average(w => w[1]);
            };
            // Erster Raid: Zuschauer der zehn Minuten davor gegen die zehn Minuten danach
            double[] ansturm = verlauf.FirstOrDefault(w => w[5] > 0);
            if (ansturm != null)
            {
                double vorher = mittel((int)ansturm[0] - 10, (int)ansturm[0]);
                // The raid minute itself is left out of both blocks.
                double danach = mittel((int)ansturm[0] + 1, (int)ansturm[0] + 11);
                // Needs a 30% rise and at least two more viewers: 5 before and 7 after passes,
                // since 7 ≥ 6.5 and 7 − 5 = 2.
                if (vorher >= 0 && danach >= 0 && danach >= vorher * 1.3 && danach - vorher >= 2)
                    ausgabe.Tipps.Add(Sprache.T("Nach dem Raid mit {0} Zuschauern waren im Schnitt {1} statt {2} Leute da. Begrüß Raider beim nächsten Mal persönlich und erzähl kurz, worum es gerade geht.", (int)ansturm[5], Math.Round(danach), Math.Round(vorher)));
            }
            if (laenge >= 45 && ausgabe.Chat >= 20)
            {
                double erste = je.Take(15).Sum() / 15.0;
                double durch = (double)ausgabe.Chat / laenge;
                // Example: 60 minutes with 120 chat is 2 per minute; 10 messages in the first 15
                // minutes is about 0.67, below 1, so the tip is added.
                if (erste < durch * 0.5)
                    ausgabe.Tipps.Add(Sprache.T("Die ersten 15 Minuten waren im Chat ruhig. Stell gleich zu Beginn eine Frage an den Chat, die Gesprächs-Impulse im Reiter \u201EStart\u201C helfen dabei."));
            }
            if (laenge >= 60 && ausgabe.Spitze >= 5)
            {
                // The upper bound laenge + 1 takes in every minute up to the end of the stream.
                double ende = mittel(laenge - 20, laenge + 1);
                double schnitt = ausgabe.Schnitt;
                if (ende >= 0 && ende < schnitt * 0.6)
                    ausgabe.Tipps.Add(Sprache.T("In den letzten 20 Minuten waren im Schnitt nur noch {0} statt {1} Zuschauer da. Kündige früh an, was als Nächstes kommt, und plane ein klares Ende, zum Beispiel einen Raid.", Math.Round(ende), Math.Round(schnitt)));
            }
            // The fallback tips are only added while fewer than three tips exist.
            if (laenge > 0 && laenge < 60 && ausgabe.Tipps.Count < 3)
                ausgabe.Tipps.Add(Sprache.T("Der Stream lief {0} Minuten. Längere Streams geben neuen Zuschauern mehr Zeit, dich zu finden – eine bis zwei Stunden sind ein guter Start.", laenge));
            // Spitze below zero means the history had no viewer counts at all.
            if (ausgabe.Spitze < 0 && ausgabe.Tipps.Count < 3)
                ausgabe.Tipps.Add(Sprache.T("Melde dich im Reiter \u201EPlattformen\u201C bei Twitch an, dann zählt GlowCast auch deine Zuschauer mit und die Auswertung wird genauer."));
            return ausgabe;
        }
    }
}

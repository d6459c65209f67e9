/*
 * Checks alerts for channel points, bits and TikTok gifts against the user's configured actions,
 * then sends the best match as an "aktion" message. Pruefen reads the alert fields, gets the
 * settings through the Einst delegate, asks Finden for the best rule and builds the display line
 * from that rule's template or a default line. Nothing happens without premium or before Einst is
 * assigned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ElraVel {
    public static class Aktionen {
        /// <summary>
        /// Supplies the current settings; while it is null, Pruefen returns without doing anything.
        /// </summary>
        public static Func<Einstellungen> Einst;

        // Findet die passende eigene Aktion zu einem Ereignis.
        public static Aktion Finden(IEnumerable<Aktion> regeln, string art, string text, double menge) {
            if (regeln == null) return null;
            Aktion gewinner = null;
            foreach (Aktion a in regeln) {
                if (a == null || !a.aktiv) continue;
                if (a.ausloeser != art) continue;
                if (menge < a.mindestmenge) continue;
                if (!string.IsNullOrEmpty(a.belohnung) && !Passt(a.belohnung, text, art)) continue;
                // Only a strictly higher rank replaces the winner, so on a tie the rule listed
                // first is kept.
                if (gewinner == null || Rang(a) > Rang(gewinner)) gewinner = a;
            }
            return gewinner;
        }

        private static double Rang(Aktion a) {
            // A rule naming a reward gets 1e12 added, so it outranks plain rules. Example: a
            // reward rule with minimum 0 scores 1e12, which beats a plain rule with minimum 500.
            return (string.IsNullOrEmpty(a.belohnung) ? 0 : 1e12) + a.mindestmenge;
        }

        // Exakt passt immer. "Wasser trinken" bei Kanalpunkten ohne eigenen
        // Titel meldet das System unterwegs als "Wasser trinken: Sag hallo".
        private static bool Passt(string belohnung, string text, string art) {
            string b = belohnung.Trim();
            string t = (text ?? "").Trim();
            if (t.Equals(b, StringComparison.OrdinalIgnoreCase)) return true;
            // The colon is required, so "Wasser" does not match "Wasserfall".
            return art == "kanalpunkte" && t.StartsWith(b + ":", StringComparison.OrdinalIgnoreCase);
        }

        public static void Pruefen(Dictionary<string, object> alert) {
            if (!Lizenz.Premium || Einst == null) return;
            string art = Json.Str(alert, "art");
            if (art != "kanalpunkte" && art != "bits" && art != "geschenk-tiktok") return;
            Einstellungen e = Einst();
            if (e == null || e.aktionen == null || e.aktionen.Count == 0) return;
            string text = Json.Str(alert, "text") ?? "";
            // A missing amount counts as 0, so only rules with a minimum of 0 or less can match.
            double menge = Json.Zahl(Json.Hole(alert, "menge")) ?? 0;
            Aktion a = Finden(e.aktionen, art, text, menge);
            if (a == null) return;
            string name = Json.Str(alert, "name") ?? "";
            // The amount is written in invariant culture with at most two decimals: 2.5 gives
            // "2.5" and 100 gives "100".
            string zeile = string.IsNullOrEmpty(a.text)
                ? Standardzeile(art, text, menge)
                : a.text.Replace("{name}", name).Replace("{text}", text)
                    .Replace("{menge}", menge.ToString("0.##",
                        System.Globalization.CultureInfo.InvariantCulture));
            Zentrale.Senden("aktion", new Dictionary<string, object> {
                {"art", art}, {"name", name}, {"text", Ereignis.Saeubern(zeile, 160)},
                {"ton", a.ton ?? ""}, {"effekt", a.effekt}, {"dauer", a.dauerSek},
                {"plattform", Json.Str(alert, "plattform") ?? "test"}
            });
        }

        private static string Standardzeile(string art, string text, double menge) {
            // Bits are rounded to a whole number, so 99.6 shows as "100 Bits".
            if (art == "bits") return Sprache.T("{0} Bits", menge.ToString("0",
                CultureInfo.InvariantCulture));
            if (art == "geschenk-tiktok") return string.IsNullOrEmpty(text) ? Sprache.T("TikTok-Geschenk") : text;
            return text;
        }
    }
}

using System;
using System.Globalization;

namespace ElraVel
{
    /// <summary>
    /// Spenden-Hinweise für Anbieter ohne eigene Anbindung: der Betrag wird
    /// als Spenden-Alert an das Overlay gesendet und protokolliert.
    /// </summary>
    internal static class SpendeHilfe
    {
        /// <summary>Sendet einen Spenden-Hinweis und protokolliert ihn.</summary>
        public static void Melden(string name, double betrag, string waehrung, string text, string quelle)
        {
            // NaN, infinite or negative amounts are sent and logged as 0.
            if (double.IsNaN(betrag) || double.IsInfinity(betrag) || betrag < 0) betrag = 0;
            string n = Ereignis.Saeubern(string.IsNullOrWhiteSpace(name) ? Sprache.T("Anonym") : name, 40);
            Zentrale.Senden("alert", Ereignis.Alert("spende", "test", n,
                Math.Round(Math.Min(betrag, 1e9), 2), null, Ereignis.Saeubern(text ?? "", 300), waehrung));
            Protokoll.Schreibe(quelle + ": Spende " + betrag.ToString("0.00", CultureInfo.InvariantCulture)
                + " " + (waehrung ?? ""));
        }

        /// <summary>Betrag aus einer Json-Zahl oder einem Komma-Text (z. B. „5,00").</summary>
        public static double Betrag(object o)
        {
            double? z = Json.Zahl(o);
            // Only a comma is turned into a point, so "5,00" reads as 5. A text with thousands
            // separators like "1.234,50" fails to parse and gives 0.
            if (z == null && o is string && double.TryParse(((string)o).Replace(",", "."),
                NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) z = d;
            return z != null ? z.Value : 0;
        }
    }
}

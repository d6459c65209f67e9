using System.Collections.Generic;
using System.Linq;

namespace ElraVel
{
    /// <summary>Punktwerte je Art der Unterstützung.</summary>
    public class PunkteEinst
    {
        public double kanalpunkte;        // je Einlösung von Kanalpunkten
        public double teilen;
        // bits100 je 100 Bits, spende1 je Einheit, tiktok100 je 100 Diamanten
        public double follow = 1, sub = 5, bits100 = 1, spende1 = 1, tiktok100 = 1, raid = 5;
    }

    /// <summary>Gemeinsame Punkte eines Unterstützungsereignisses, damit alle Zähler nach
    /// denselben Regeln rechnen.</summary>
    public static class Unterstuetzung
    {
        public static double Punkte(PunkteEinst p, Dictionary<string, object> a)
        {
            // Test alerts never score, and a negative amount counts as 0.
            if (p == null || a == null || Json.Hole(a, "test") as bool? == true) return 0;
            double m = System.Math.Max(0, Json.Zahl(Json.Hole(a, "menge")) ?? 0);
            switch (Json.Str(a, "art"))
            {
                case "follow": return p.follow;
                case "sub": case "resub": case "mitglied": return p.sub;
                // Example: five gifted subs at sub 5 give 25; an amount of 0 or none still counts
                // as one.
                case "geschenk": return p.sub * System.Math.Max(1, System.Math.Round(m)); // je verschenktem Abo
                // Example: 250 bits at bits100 = 1 give 2.5 points.
                case "bits": return p.bits100 * m / 100d;
                case "superchat": case "spende": return p.spende1 * m;
                case "geschenk-tiktok": return p.tiktok100 * (Ereignis.Grenzwert(Json.Hole(a, "diamanten")) ?? 0)
                    / 100d;
                case "raid": return p.raid;
                case "kanalpunkte": return p.kanalpunkte;
                case "teilen": return p.teilen;
            }
            // Unknown or missing kinds score nothing.
            return 0;
        }
    }
}

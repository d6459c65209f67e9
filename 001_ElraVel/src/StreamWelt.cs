/*
 * Keeps one shared experience total that raises a world stage from 1 to 10 for all games. Alerts
 * and finished quests add points through Dazu. Melden turns the total into a stage, notices a rise
 * against the last reported stage, records the rise, schedules a save and sends the state out.
 * Laden restores the total and aligns the reported stage, so a reload is not counted as a rise.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows.Controls;

namespace ElraVel
{
    public class WeltEinst
    {
        public bool aktiv;
        /// <summary>
        /// Points added for each finished quest.
        /// </summary>
        public double questBonus = 10;
        /// <summary>Punkte, ab denen die nächste Stufe beginnt. Neun Schwellen, zehn Stufen.</summary>
        public List<double> schwellen = new List<double> { 10, 30, 60, 100, 150, 220, 300, 400, 520 };
    }

    /// <summary>Eine Stufe für alle Spiele. Jedes wertige Geschenk legt Punkte auf den
    /// gemeinsamen Topf, und die Welt steigt in bis zu zehn Stufen.</summary>
    public static class StreamWelt
    {
        private const string Datei = "welt.json";
        private static readonly object sperre = new object();
        private static double xp;
        /// <summary>
        /// Last stage that was sent out. A rise is only reported when the stage goes above it.
        /// </summary>
        private static int gemeldet = 1;

        /// <summary>
        /// Defaults are used when no settings source is attached.
        /// </summary>
        private static WeltEinst E { get { return Spiele.Einst == null ? new WeltEinst() : Spiele.Einst().welt; } }

        /// <summary>
        /// Counts thresholds from the start until the first one not reached, capped at 10. With the
        /// default list, 65 points passes 10, 30 and 60 but not 100, giving stage 4. The negated
        /// test also stops on NaN.
        /// </summary>
        public static int Stufe(List<double> schwellen, double punkte)
        {
            int s = 1;
            foreach (double schwelle in schwellen)
            {
                if (!(punkte >= schwelle)) break;
                s++;
            }
            return Math.Min(10, s);
        }

        /// <summary>Ob es ein Geschenk ist, ein Follow oder ein Raid, rechnet Unterstuetzung.Punkte aus.</summary>
        public static void Alert(Dictionary<string, object> a)
        {
            // Points are only collected while the world is switched on in the settings.
            if (!E.aktiv) return;
            Dazu(Unterstuetzung.Punkte(Spiele.Einst().punkte, a));
        }

        /// <summary>Ein geschaffter Auftrag bringt den Quest-Bonus als Punkte.</summary>
        public static void Quest() { if (E.aktiv) Dazu(E.questBonus); }

        public static void Dazu(double p)
        {
            // Zero and negative amounts change nothing and send nothing.
            if (p <= 0) return;
            // Capped at one billion and rounded to two decimals.
            lock (sperre) xp = Math.Round(Math.Min(1000000000, xp + p), 2);
            Melden();
        }

        public static void Zuruecksetzen()
        {
            // Setting the reported stage back to 1 lets later rises be reported again.
            lock (sperre) { xp = 0; gemeldet = 1; }
            Melden();
        }

        public static void Melden()
        {
            var d = Objekt();
            int s;
            // Compares and updates under the lock, so two calls cannot both report the same rise.
            lock (sperre) { s = (int)d["stufe"]; d["aufstieg"] = s > gemeldet; gemeldet = s; }
            if ((bool)d["aufstieg"]) StreamStory.Merken("welt", d["stufe"].ToString());
            // The closure reads xp at save time, so a delayed save writes the latest total.
            Spiele.SpaeterSpeichern(Datei, () => { lock (sperre) return (object)new Dictionary<string, object> { { "xp", xp } }; });
            Zentrale.Senden("welt", d);
        }

        public static Dictionary<string, object> Objekt()
        {
            var e = E;
            var s = e.schwellen;
            bool an; int st;
            // Shown as active only when it is enabled in the settings and Lizenz.Premium is true.
            lock (sperre) { an = e.aktiv && Lizenz.Premium; st = Stufe(s, xp);
                // "von" and "bis" are the limits of the current stage: 65 points is stage 4, from
                // 60 to 100. Stage 10 has no upper limit.
                return new Dictionary<string, object> { { "aktiv", an }, { "stufe", st }, { "xp", xp },
                    { "von", st <= 1 ? 0.0 : s[st - 2] }, { "bis", st >= 10 ? (object)null : s[st - 1] }, { "aufstieg", false } }; }
        }

        public static double Xp { get { lock (sperre) return xp; } }

        public static void Laden()
        {
            var d = Spiele.Laden(Datei);
            if (d == null) return;
            lock (sperre)
            {
                // A stored total is clamped to between 0 and one billion, and a missing value
                // counts as 0.
                xp = Math.Max(0, Math.Min(1000000000, Json.Zahl(Json.Hole(d, "xp")) ?? 0));
                // Taking the loaded stage as already reported stops the next Melden from
                // announcing a rise.
                gemeldet = Stufe(E.schwellen, xp);
            }
        }
    }

    // ------------------------------------------------------------------- Spielwelt
    public class SpielweltEinst
    {
        public bool aktiv;
        public bool farben;
        public string standard = "";
        public List<SpielRegel> regeln = new List<SpielRegel>();
        public string farbQuelle = "";
        public int farbTempo = 2;
    }

    public class SpielRegel
    {
        public string spiel = "";
        public string variante = "";
    }
}

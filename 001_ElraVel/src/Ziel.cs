/*
 * Defines a progress goal with a title, kind, start value, currency and target value, along with
 * three default goals for followers, subs and donations whose titles pass through Sprache.In.
 */
using System.Collections.Generic;

namespace ElraVel
{
    /// <summary>
    /// Fortschrittsanzeige für Spendenziele, Follower und Co.
    /// </summary>
    public class Ziel
    {
        public string titel = "";
        public string art = "follower";
        public double startwert;
        public string waehrung = "EUR";
        public double zielwert = 50;

        /// <summary>
        /// Without an argument, the defaults are built for "de".
        /// </summary>
        public static List<Ziel> Vorgaben() => Vorgaben("de");

        public static List<Ziel> Vorgaben(string sprache) => new List<Ziel>
        {
            new Ziel { titel = Sprache.In(sprache,"Follower-Ziel"), art = "follower", zielwert = 50 },
            new Ziel { titel = Sprache.In(sprache,"Sub-Ziel"), art = "subs", zielwert = 10 },
            new Ziel { titel = Sprache.In(sprache,"Spendenziel"), art = "spenden", zielwert = 100 },
        };
    }
}

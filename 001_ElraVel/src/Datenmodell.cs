/*
 * Holds the quest settings: each Quest is a goal of one kind with a target value and a reset
 * period, and QuestEinst groups the on/off switch, the quest list and the allowed kinds and
 * periods.
 */
using System.Collections.Generic;
using System.IO.Compression;

namespace ElraVel
{
    public class Quest
    {
        public string titel = "", art = "follower";
        public string waehrung = "EUR"; // nur für spenden

        public string zeitraum = "stream"; // stream | tag | woche — wann der Zähler zurückgesetzt wird
        public double ziel = 10;
        public bool kette; // Stufen-Reihe: die Zahl wächst bei jeder Erreichung

        /// <summary>
        /// Joins the fields that define a quest into one pipe-separated key. The target is
        /// formatted with invariant culture so the key does not depend on the system locale, and
        /// the currency only counts for donations. Example: the default follower quest gives
        /// "follower|10|stream||".
        /// </summary>
        public string Signatur() =>
            art
            + "|"
            + ziel.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + "|"
            + zeitraum
            + "|"
            + titel
            + "|"
            + (art == "spenden" ? waehrung : "");
    }

    public class QuestEinst
    {
        public const int Max = 5;
        public static readonly string[] Arten =
        {
            "follower",
            "subs",
            "bits",
            "spenden",
            "kanalpunkte",
            "tiktok",
            "diamanten",
            "likes",
            "teilen",
            "raids",
            "chat",
            "eigene",
        };
        public static readonly string[] Zeitraeume = { "stream", "tag", "woche" };
        public bool aktiv;
        /// <summary>
        /// Starts with three sample quests, and only the subs quest is a chain.
        /// </summary>
        public List<Quest> liste = new List<Quest>
        {
            new Quest { titel = "", art = "follower", ziel = 10 },
            new Quest
            {
                titel = "",
                art = "subs",
                ziel = 5,
                kette = true,
            },
            new Quest { titel = "", art = "chat", ziel = 500, zeitraum = "woche" },
        };
    }
}

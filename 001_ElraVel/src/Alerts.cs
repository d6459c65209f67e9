/*
 * Plain settings classes whose public fields all carry initial values, covering alerts, actions,
 * text-to-speech, the subathon timer, shoutouts, ad warnings, scene rules, donation services,
 * colors, texts, social links, camera and chat. Apart from these defaults they hold almost no
 * logic. The few static members supply option lists, limits and fresh default collections. Because
 * every field is initialized, an instance created with new already holds a complete set of
 * defaults.
 */
using System.Collections.Generic;

namespace ElraVel
{
    /// <summary>Text, Ton und Bild für eine Alert-Art.</summary>
    public class AlertMedium
    {
        /// <summary>
        /// Each alert kind starts enabled with a minimum amount of 0, and its text, sound and image
        /// start as empty strings rather than null.
        /// </summary>
        public bool aktiv = true;
        public double mindestmenge;
        public string text = "";
        public string ton = "";
        public string bild = "";
    }

    public class UebergangEinst
    {
        public bool aktiv = true;
        public int dauerMs = 800;
    }

    public class StimmungEinst
    {
        /// <summary>
        /// Allowed effect names. The first entry, "aus", equals the default of effekt, and Aktion's
        /// default effect "konfetti" is also in this list.
        /// </summary>
        public static readonly string[] Effekte = new[]
        {
            "aus", "regen", "schnee", "konfetti", "herzen",
            "gluehwuermchen", "blaetter", "sterne", "blasen", "funken",
        };

        public string effekt = "aus";
        public int staerke = 2;
    }

    public class Aktion
    {
        /// <summary>
        /// Limit on the number of actions, exposed as a constant. This class itself keeps no list
        /// to apply it to.
        /// </summary>
        public const int Max = 30;

        /// <summary>
        /// Known trigger names. The default of ausloeser is the first entry.
        /// </summary>
        public static readonly string[] Ausloeser = { "kanalpunkte", "bits", "geschenk-tiktok" };

        public bool aktiv = true;
        public string ausloeser = "kanalpunkte";
        public string belohnung = "";
        public double mindestmenge;
        public string text = "";
        public string ton = "";
        public string effekt = "konfetti";
        public int dauerSek = 5;
    }

    public class MusikEinst
    {
        public bool aktiv;
    }

    public class TtsEinst
    {
        public bool aktiv;
        public bool spenden = true;
        public bool bits = true;
        public bool tiktok;
        public bool kanalpunkte;
        public bool subs;
        public bool namenVorlesen = true;
        /// <summary>
        /// Each source has its own threshold: bits from 100, donations from 0 and TikTok from 1.
        /// </summary>
        public double bitsAb = 100;
        public double spendeAb;
        public double tiktokAb = 1;
        public string stimme = "";
        public string gesperrt = "";
        /// <summary>
        /// Read-outs default to at most 200 characters, tempo 0 and volume 0.9.
        /// </summary>
        public int maxZeichen = 200;
        public int tempo;
        public double lautstaerke = 0.9;
    }

    public class SubathonEinst
    {
        public int startMinuten = 60;
        /// <summary>
        /// Per-event values, with keys named after their unit (per 100 bits, per single donation,
        /// per 100 on TikTok). Follow, raid and maxStunden default to 0.
        /// </summary>
        public int sub = 300;
        public int bits100 = 60;
        public int spende1 = 60;
        public int tiktok100 = 60;
        public int follow;
        public int raid;
        public int maxStunden;
    }

    public class ShoutoutEinst
    {
        public bool aktiv = true;
        public bool offiziell;
        public bool befehl = true;
        public bool willkommen = true;
        public int dauerSek = 12;
        public int mindestRaider = 1;
    }

    public class WerbungEinst
    {
        public bool aktiv = true;
        public int vorwarnungSek = 60;
        public bool szeneWechseln;
    }

    public class AlertRegieEinst
    {
        public bool aktiv = true;
        public int buendelnMs = 1500;
        public int folgePauseSek = 20;
        /// <summary>
        /// Each instance gets its own dictionary from Vorgaben, so changing one instance's
        /// priorities never affects another's.
        /// </summary>
        public Dictionary<string, int> prio = Vorgaben();

        /// <summary>
        /// Builds a new dictionary on every call. Ranks run from 0 to 3: raid alone is at 3, and
        /// kanalpunkte, follow, like and teilen are at 0.
        /// </summary>
        public static Dictionary<string, int> Vorgaben() => new Dictionary<string, int>
        {
            { "raid", 3 }, { "superchat", 2 }, { "spende", 2 }, { "geschenk", 2 },
            { "bits", 1 }, { "sub", 1 }, { "resub", 1 }, { "mitglied", 1 }, { "geschenk-tiktok", 1 },
            { "kanalpunkte", 0 }, { "follow", 0 }, { "like", 0 }, { "teilen", 0 },
        };
    }

    public class GhostEinst
    {
        public const int Max = 50;

        public bool aktiv;
        /// <summary>
        /// Starts as an empty list rather than null.
        /// </summary>
        public List<GhostRegel> szenen = new List<GhostRegel>();
    }

    public class GhostRegel
    {
        public string szene = "";
        public bool ruhig;
        public bool halten;
    }

    public class TwitchExtEinst
    {
        public bool aktiv;
    }

    public class SpendenEinst
    {
        public bool streamlabsAktiv;
        public bool streamelementsAktiv;
        public bool kofiAktiv;
        /// <summary>Zugangsdaten liegen unter DPAPI — nie hier im Klartext.</summary>
        public string streamlabsTokenDpapi = "";
        public string streamelementsTokenDpapi = "";
        public string kofiTokenDpapi = "";
        public string kofiPruefwortDpapi = "";
    }

    public class Farben
    {
        /// <summary>
        /// Speicher.Laden compares loaded colors against exactly these three values.
        /// </summary>
        public string primaer = "#7C5CFF";
        public string sekundaer = "#00E5FF";
        public string akzent = "#FF3CAC";
    }

    public class Texte
    {
        public string start = "Gleich geht's los";
        public string pause = "Gleich zurück";
        public string ende = "Danke fürs Zuschauen!";
        public string ticker = "Folgen nicht vergessen ✦ Danke für euren Support";
        public string offline = "Bis zum nächsten Stream";

        public static Texte Vorgabe(string sprache)
        {
            // A fresh Texte supplies the built-in defaults. Each of the five strings is passed
            // through Sprache.In with the given language, and a separate new instance is returned.
            var t = new Texte();
            return new Texte { start = Sprache.In(sprache, t.start), pause = Sprache.In(sprache, t.pause), ende = Sprache.In(sprache, t.ende), ticker = Sprache.In(sprache, t.ticker), offline = Sprache.In(sprache, t.offline) };
        }
    }

    public class Social
    {
        public string plattform = "twitch";
        public string name = "";
    }

    public class Kamera
    {
        /// <summary>
        /// Default camera frame: position 1500/640, size 380 by 380, rounded and visible.
        /// </summary>
        public int x = 1500;
        public int y = 640;
        public int breite = 380;
        public int hoehe = 380;
        public string form = "abgerundet";
        public bool sichtbar = true;
    }

    public class ChatEinst
    {
        /// <summary>
        /// The chat shows up to 12 entries by default, hides them after 60 seconds and sits on the
        /// left.
        /// </summary>
        public int max = 12;
        public int ausblendenNachSek = 60;
        public string position = "links";
    }

    public class AlertEinst
    {
        public int dauerSek = 7;
        public bool ton = true;
        public double lautstaerke = 0.6;
    }
}

/*
 * Picks bilingual conversation prompts for the current scene and tracks how long chat has been
 * quiet. Each scene key keeps its own rotating position in its list, and the list is the scene's
 * own entries followed by the general ones. The first request for a key starts at a random entry,
 * and later requests step forward and wrap around. Aktuell caches one result per scene and
 * language so that repeated calls return the same text, while Weiter always advances. All shared
 * state is guarded by one lock, and time is read through the replaceable Jetzt clock.
 */
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElraVel
{
    /// <summary>
    /// Gesprächsanstöße für Stream-Stille: je Szene eine Liste zweisprachiger Stichworte,
    /// die der Reihe nach ab einer zufälligen Stelle ausgegeben werden.
    /// </summary>
    public static class Impulse
    {
        public const int StillAbSek = 180;

        public static void ChatGesehen()
        {
            // Resets the quiet timer that ChatStillSek measures from.
            lock (sperre) letzterChat = Jetzt();
        }

        public static int ChatStillSek
        {
            get
            {
                // The cast truncates, so 90.7 seconds since the last chat gives 90. Math.Max
                // clamps to 0 when Jetzt reports a time before letzterChat.
                lock (sperre) return (int)Math.Max(0, (Jetzt() - letzterChat).TotalSeconds);
            }
        }

        // Zwei Texte pro Zeile — Sprache.Paar: deutsch, englisch.
        private static readonly string[][] Allgemein = new string[][]
        {
            new[] {"Begrüß alle, die gerade reinkommen, mit Namen und frag, wo sie herkommen.", "Greet everyone who comes in by name and ask where they're watching from."},
            new[] {"Frag den Chat: Was war das Beste an eurem Tag heute?", "Ask chat: what was the best part of your day today?"},
            new[] {"Erzähl, was du heute im Stream vorhast und wie lange du ungefähr bleibst.", "Tell chat what you're planning today and roughly how long you'll stay."},
            new[] {"Lass den Chat abstimmen: Was machen wir als Nächstes?", "Let chat vote: what should we do next?"},
            new[] {"Erzähl eine kurze Geschichte, wie du zum Streamen gekommen bist.", "Share a short story about how you got into streaming."},
            new[] {"Frag nach Tipps: Wer kennt sich mit dem aus, was du gerade machst?", "Ask for tips: who knows their way around what you're doing right now?"},
            new[] {"Sag laut, was du gerade denkst – auch wenn niemand schreibt. Stille wirkt im Stream länger, als sie ist.", "Say out loud what you're thinking, even if nobody is typing. Silence feels longer on stream than it is."},
            new[] {"Frag: Welches Spiel oder Thema wollt ihr hier mal sehen?", "Ask: which game or topic would you like to see here?"},
            new[] {"Bedank dich bei allen, die heute da sind – auch bei denen, die nur zuschauen.", "Thank everyone who's here today, including the lurkers."},
            new[] {"Erkläre in einem Satz, worum es auf deinem Kanal geht.", "Explain in one sentence what your channel is about."},
            new[] {"Frag den Chat nach seiner Meinung zu deinem Overlay oder Setup.", "Ask chat what they think of your overlay or setup."},
            new[] {"Erzähl, wann du das nächste Mal streamst.", "Tell chat when your next stream is."},
        };

        private static readonly string[][] Ingame = new string[][]
        {
            new[] {"Erklär kurz, was gerade im Spiel passiert und was dein Ziel ist.", "Briefly explain what's happening in the game and what your goal is."},
            new[] {"Frag: Wie hättet ihr diese Stelle gelöst?", "Ask: how would you have handled this part?"},
            new[] {"Lass den Chat raten, ob du die nächste Stelle beim ersten Versuch schaffst.", "Let chat guess whether you'll clear the next part on the first try."},
            new[] {"Erzähl, was dir an diesem Spiel gefällt – und was nicht.", "Say what you like about this game – and what you don't."},
            new[] {"Frag nach Lieblingsfiguren, -waffen oder -strecken im Spiel.", "Ask about favorite characters, weapons or tracks in the game."},
        };

        private static readonly string[][] Start = new string[][]
        {
            new[] {"Gleich geht's los: Frag, wer schon da ist, und was alle heute erwarten.", "Starting soon: ask who's already here and what everyone is expecting today."},
            new[] {"Kündige an, worauf sich alle heute freuen können.", "Announce what everyone can look forward to today."},
        };

        private static readonly string[][] Pause = new string[][]
        {
            new[] {"Sag, wie lange die Pause dauert, und gib dem Chat eine Frage zum Diskutieren mit.", "Say how long the break will be and leave chat a question to discuss."},
            new[] {"Frag nach der Pause, worüber der Chat in der Zwischenzeit geredet hat.", "After the break, ask what chat talked about while you were away."},
        };

        private static readonly object sperre = new object();
        private static readonly Random zufall = new Random();
        private static readonly Dictionary<string, int> stelle = new Dictionary<string, int>();
        /// <summary>
        /// Initialised with DateTimeOffset.Now rather than Jetzt, so quiet time counts from class
        /// initialisation until the first ChatGesehen call.
        /// </summary>
        private static DateTimeOffset letzterChat = DateTimeOffset.Now;
        private static string aktuellSzene;
        private static string aktuellText;
        private static string aktuellSprache;

        /// <summary>
        /// Every time read in this class except the initialiser above goes through this delegate,
        /// so replacing it controls ChatStillSek.
        /// </summary>
        public static Func<DateTimeOffset> Jetzt = () => DateTimeOffset.Now;

        /// <summary>
        /// For start, pause and ingame, each call builds a new array with the scene's entries first
        /// and the general ones after. Any other value, including null, gets the general array
        /// itself.
        /// </summary>
        private static string[][] Liste(string szene)
        {
            switch (szene)
            {
                case "ingame": return Ingame.Concat(Allgemein).ToArray();
                case "start": return Start.Concat(Allgemein).ToArray();
                case "pause": return Pause.Concat(Allgemein).ToArray();
                default: return Allgemein;
            }
        }

        public static int Anzahl(string szene)
        {
            // Counts the combined list: "ingame" gives 5 + 12 = 17, "pause" gives 14, and an
            // unknown scene gives 12.
            return Liste(szene).Length;
        }

        /// <summary>
        /// Der aktuelle Eintrag dieser Szene — wer erneut fragt, bekommt denselben,
        /// bis Szene oder Sprache wechseln oder Weiter aufgerufen wird.
        /// </summary>
        public static string Aktuell(string szene)
        {
            // The cache key includes the language. A language change therefore advances to the
            // next entry through Naechster instead of translating the cached one.
            string sprache = Sprache.Aktuell;
            lock (sperre)
            {
                // The cache is reused only when the scene and language both match the last stored
                // result.
                if (aktuellText != null && aktuellSzene == szene && aktuellSprache == sprache) return aktuellText;
            }
            // Called outside this lock because Naechster takes sperre itself.
            string text = Naechster(szene);
            lock (sperre) { aktuellSzene = szene; aktuellText = text; aktuellSprache = sprache; }
            return text;
        }

        /// <summary>Wechselt zum nächsten Eintrag dieser Szene.</summary>
        public static string Weiter(string szene)
        {
            string text = Naechster(szene);
            // Overwrites the cache unconditionally, so a following Aktuell call with the same
            // scene and language returns this text.
            lock (sperre) { aktuellSzene = szene; aktuellText = text; aktuellSprache = Sprache.Aktuell; }
            return text;
        }

        /// <summary>
        /// Welche Liste gehört zu diesem OBS-Szenennamen? Alles außer Start, Pause
        /// und Ingame bekommt die allgemeine.
        /// </summary>
        public static string SzeneAus(string obsSzene)
        {
            // Matches on the Id of the found scene. An unknown name yields null, then "", and
            // falls through to "allgemein".
            string szenenId = ObsPlan.SzeneMitName(obsSzene)?.Id ?? "";
            return szenenId == "start" || szenenId == "pause" || szenenId == "ingame" ? szenenId : "allgemein";
        }

        public static string Naechster(string szene)
        {
            var liste = Liste(szene);
            int i;
            lock (sperre)
            {
                // A null scene shares the "" key. Unknown scene names each keep their own
                // position, even though they all use the general list.
                var schluessel = szene ?? "";
                // The first request for a key starts at a random index in [0, Length).
                if (!stelle.TryGetValue(schluessel, out i)) i = zufall.Next(liste.Length);
                // Stores the following index wrapped to the list length. With 17 entries, i = 16
                // stores 0.
                stelle[schluessel] = (i + 1) % liste.Length;
            }
            // The modulo keeps the index inside the list.
            var paar = liste[i % liste.Length];
            return Sprache.Paar(paar[0], paar[1]);
        }
    }
}

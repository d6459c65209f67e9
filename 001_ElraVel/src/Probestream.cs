/*
 * Simulates a test stream for a limited time by feeding invented chat messages and alerts into the
 * normal event sending. Starten sets the deadline and first due times and creates a 500 ms timer
 * that calls Takt. Takt decides under the lock whether a chat message or an alert is due, builds
 * it through Ereignis, and sends it through Zentrale.Senden after releasing the lock. Every
 * generated event carries "test" = true. Start and stop raise Geaendert.
 */
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using System.Threading;

namespace ElraVel
{
    /// <summary>
    /// Probestream: schickt für einige Minuten erfundene Chatnachrichten und Alarme
    /// durch die ganz normale Weiterleitung, damit sich die Overlays prüfen lassen.
    /// </summary>
    public static class Probestream
    {
        public const int StandardMinuten = 5;

        /// <summary>
        /// A non-null timer is what Laeuft reports as running.
        /// </summary>
        private static Timer takt;
        private static DateTimeOffset ende;
        private static DateTimeOffset naechsterChat;
        private static DateTimeOffset naechsterAlert;
        private static int alertNr;
        private static int chatNr;
        private static readonly object sperre = new object();
        private static readonly Random zufall = new Random();

        public static event Action Geaendert;

        public static Func<DateTimeOffset> Jetzt = () => DateTimeOffset.Now;

        public static bool Laeuft { get { lock (sperre) return takt != null; } }

        public static int RestSek
        {
            get
            {
                // Reports 0 when stopped and clamps to 0 once the deadline has passed but the
                // timer has not yet fired.
                lock (sperre) return takt == null ? 0 : (int)Math.Max(0, (ende - Jetzt()).TotalSeconds);
            }
        }

        public static void Starten(int minuten)
        {
            lock (sperre)
            {
                var jetzt = Jetzt();
                // Limits the duration to 1–30 minutes: 0 becomes 1 and 45 becomes 30.
                ende = jetzt.AddMinutes(Math.Max(1, Math.Min(30, minuten)));
                // The first chat message becomes due after 2 seconds and the first alert after 8
                // seconds.
                naechsterChat = jetzt.AddSeconds(2);
                naechsterAlert = jetzt.AddSeconds(8);
                alertNr = 0;
                chatNr = 0;
                // Calling Starten while already running resets the deadline and counters but keeps
                // the existing timer.
                if (takt == null) takt = new Timer(_ => Takt(), null, 500, 500);
            }
            Melden();
        }

        public static void Stoppen()
        {
            lock (sperre)
            {
                // Stopping when not running returns early without raising Geaendert.
                if (takt == null) return;
                takt.Dispose();
                takt = null;
            }
            Melden();
        }

        private static void Melden()
        {
            var geaendert = Geaendert;
            // Reads the delegate into a local before the null check. Handler exceptions are
            // swallowed so they cannot break Starten, Stoppen or the timer callback.
            if (geaendert != null) try { geaendert(); } catch (Exception) { }
        }

        /// <summary>Wird alle 500 ms vom Zeitgeber aufgerufen; stoppt nach Ablauf der Zeit.</summary>
        public static void Takt()
        {
            var jetzt = Jetzt();
            Dictionary<string, object> chat = null, alert = null;
            bool fertig = false;
            lock (sperre)
            {
                // Once the deadline is reached, nothing more is generated.
                if (jetzt >= ende) fertig = true;
                else
                {
                    // The next chat is scheduled 3–7 seconds after the current tick, since Next's
                    // upper bound is exclusive.
                    if (jetzt >= naechsterChat) { chat = ChatNachricht(); naechsterChat = jetzt.AddSeconds(zufall.Next(3, 8)); }
                    // The next alert is scheduled 35–59 seconds after the current tick.
                    if (jetzt >= naechsterAlert) { alert = AlertEreignis(); naechsterAlert = jetzt.AddSeconds(zufall.Next(35, 60)); }
                }
            }
            // Stoppen runs after the lock is released, so Geaendert handlers never execute while
            // sperre is held.
            if (fertig) { Stoppen(); return; }
            if (chat != null) Zentrale.Senden("chat", chat);
            if (alert != null) Zentrale.Senden("alert", alert);
        }

        private static readonly string[] Namen = { "NeonFuchs", "PixelPirat", "Mara", "LunaLive", "KaffeeKönig", "Zocker_42", "Sternchen", "Nachteule42", "BlitzBirne", "mia.plays" };
        /// <summary>
        /// Twitch fills three of the six slots, so about half of the chat messages come from it.
        /// </summary>
        private static readonly string[] Plattformen = { "twitch", "twitch", "twitch", "youtube", "tiktok", "kick" };

        // Zwei Texte pro Zeile — Sprache.Paar: deutsch, englisch.
        private static readonly string[][] Chat =
        {
            new[] {"Hallo! Erster Stream?", "Hi! First stream?"}, new[] {"Grüße aus Hamburg 👋", "Greetings from Toronto 👋"}, new[] {"Was spielst du heute?", "What are you playing today?"},
            new[] {"Das Overlay sieht echt gut aus", "The overlay looks really good"}, new[] {"Wie lange streamst du heute?", "How long are you streaming today?"}, new[] {"Ton ist gut, nur etwas leise", "Audio is fine, just a bit quiet"},
            new[] {"lol 😂", "lol 😂"}, new[] {"GG", "GG"}, new[] {"Kannst du nochmal erklären, was du da gemacht hast?", "Can you explain again what you just did?"},
            new[] {"Ich schau nur kurz rein", "Just dropping by"}, new[] {"Welche Maus benutzt du?", "Which mouse do you use?"}, new[] {"Weiter so!", "Keep it up!"},
            new[] {"Wann streamst du das nächste Mal?", "When's your next stream?"}, new[] {"Hype! 🔥", "Hype! 🔥"},
        };

        /// <summary>
        /// Alerts follow this fixed order rather than a random choice, and "follow" makes up three
        /// of the seven.
        /// </summary>
        private static readonly string[] Alerts = { "follow", "follow", "sub", "bits", "follow", "raid", "geschenk-tiktok" };

        private static Dictionary<string, object> ChatNachricht()
        {
            chatNr++;
            var user = Namen[zufall.Next(Namen.Length)];
            var plattform = Plattformen[zufall.Next(Plattformen.Length)];
            var zeile = Chat[zufall.Next(Chat.Length)];
            var text = Sprache.Paar(zeile[0], zeile[1]);
            // Next(5) == 0 tags roughly one message in five as "abonnent".
            var tags = zufall.Next(5) == 0 ? new List<string> { "abonnent" } : new List<string>();
            // The "N" format gives 32 hex digits without hyphens, making each id unique.
            var ereignis = Ereignis.Chat("probe-" + Guid.NewGuid().ToString("N"), plattform, user, null, text, tags);
            ereignis["test"] = true;
            return ereignis;
        }

        private static Dictionary<string, object> AlertEreignis()
        {
            // alertNr is reset to 0 by Starten, so each run begins with follow, follow, sub, bits,
            // follow, raid, geschenk-tiktok and then repeats.
            var art = Alerts[alertNr++ % Alerts.Length];
            var user = Namen[zufall.Next(Namen.Length)];
            double? betrag = null;
            string plattform = "twitch", geschenk = null;
            // "follow" and "sub" keep a null amount and the platform "twitch".
            switch (art)
            {
                case "bits": betrag = 100; break;
                case "raid": betrag = 12; break;
                case "geschenk-tiktok": betrag = 5; plattform = "tiktok"; geschenk = "Rose"; break;
            }
            var ereignis = Ereignis.Alert(art, plattform, user, betrag, text: geschenk);
            ereignis["test"] = true;
            return ereignis;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ElraVel
{
    public class ChatBefehl
    {
        public string Befehl;        // klein, ohne Ausrufezeichen
        public string[] Argumente;   // was hinter dem Befehl stand
        public string Plattform;
        public string Name;
        public string Schluessel;    // plattform:name, Name kleingeschrieben
        public bool Mod;             // Moderator oder Besitzer
    }

    /// <summary>
    /// Chatbefehle mit Ausrufezeichen: erkennt sie und reicht sie an die angemeldeten
    /// Empfänger weiter.
    /// </summary>
    public static class Befehle
    {
        /// <summary>
        /// The command name is one to 24 letters, digits or underscores straight after "!";
        /// Singleline lets the arguments span line breaks.
        /// </summary>
        private static readonly Regex Muster = new Regex(@"^!([\p{L}\p{N}_]{1,24})(?:\s+(.*))?$",
            RegexOptions.Singleline);

        public static ChatBefehl Lesen(Dictionary<string, object> chat)
        {
            string t = (Json.Str(chat, "text") ?? "").Trim();
            var m = Muster.Match(t);
            string name = (Json.Str(chat, "name") ?? "").Trim();
            // Text that is not a command, or a message with no sender name, gives null.
            if (!m.Success || name.Length == 0) return null;
            string plattform = Json.Str(chat, "plattform") ?? "test";

            var abz = (Json.Hole(chat, "abzeichen") as System.Collections.IEnumerable ?? new object[0])
                .Cast<object>().Select(x => x as string).ToList();
            return new ChatBefehl
            {
                Befehl = m.Groups[1].Value.ToLowerInvariant(),
                Argumente = m.Groups[2].Success
                    ? m.Groups[2].Value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Take(8).ToArray()
                    : new string[0],
                Plattform = plattform, Name = name,
                Schluessel = plattform + ":" + name.ToLowerInvariant(),
                Mod = abz.Contains("moderator") || abz.Contains("broadcaster"),
            };
        }

        /// <summary>Meldet jeden erkannten Chatbefehl.</summary>
        public static event System.Action<ChatBefehl> Empfangen;

        /// <summary>Liest eine Chatnachricht und gibt einen erkannten Befehl an alle Empfänger;
        /// ein Fehler eines Empfängers wird protokolliert.</summary>
        public static void Verarbeiten(Dictionary<string, object> chat)
        {
            if (!Lizenz.Premium) return;
            var b = Lesen(chat);
            var z = Empfangen;
            if (b == null || z == null) return;
            // Each handler is called on its own, so one that throws does not stop the others.
            foreach (Action<ChatBefehl> h in z.GetInvocationList())
                try { h(b); }
                catch (Exception e) { Protokoll.Schreibe("Chatbefehl !" + b.Befehl + ": " + e.Message); }
        }

        // Zeitpunkt des letzten erlaubten Aufrufs je Zweck und Schlüssel
        private static readonly object sperre = new object();
        private static readonly Dictionary<string, DateTime> zuletzt = new Dictionary<string, DateTime>();

        /// <summary>true, wenn seit dem letzten erlaubten Aufruf mit demselben Zweck und Schlüssel
        /// mindestens sek Sekunden vergangen sind; merkt sich dann den Aufruf.</summary>
        public static bool Erlaubt(string zweck, string schluessel, double sek)
        {
            string k = zweck + "|" + schluessel;
            var jetzt = DateTime.UtcNow;
            lock (sperre)
            {
                DateTime frueher;
                // A refused call does not update the time, so the cooldown runs from the last
                // allowed call.
                if (zuletzt.TryGetValue(k, out frueher) && (jetzt - frueher).TotalSeconds < sek) return false;
                // Past 20000 keys, entries older than one hour are dropped, which keeps the table
                // from growing without limit.
                if (zuletzt.Count > 20000)
                    foreach (var alt in zuletzt.Where(x => (jetzt - x.Value).TotalHours > 1).Select(x => x.Key).ToList())
                        zuletzt.Remove(alt);
                zuletzt[k] = jetzt;
                return true;
            }
        }
    }
}

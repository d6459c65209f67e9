/*
 * Collects one message per sender key until an opening, then reveals them. Messages arrive through
 * the chat command, through a channel-points alert whose text starts with the configured title, or
 * by a direct Ablegen call. Each message is cleaned, replaces an earlier one from the same key,
 * and counts against a cap of Max senders. The first stored message stamps versiegelt. Oeffnen,
 * called by hand or from SitzungNeu once the set day is reached, stamps geoeffnet and blocks
 * further Ablegen calls. Every change schedules a save and broadcasts Objekt, which holds counts
 * and times only; Inhalt adds names and texts once the capsule is open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ElraVel
{
    /// Sammlungen für später: viele Nachrichten packen, erst spät lesen.
    public static class Zeitkapsel
    {
        /// <summary>
        /// Cap on distinct senders; a sender may still replace their own message when the capsule
        /// is full.
        /// </summary>
        public const int Max = 500;
        private const string Datei = "zeitkapsel.json";
        private static readonly object sperre = new object();
        private static List<Botschaft> liste = new List<Botschaft>();
        // ISO-Zeit der ersten Botschaft
        private static string versiegelt;
        // solange offen sind neue Nachrichten zu
        private static string geoeffnet;
        /// <summary>
        /// zeit is set through Json.Zeit when this key last submitted.
        /// </summary>
        private class Botschaft
        {
            public string schluessel, name, plattform, text, zeit;
        }
        /// <summary>
        /// Settings are read on every access, with defaults when there is no settings source.
        /// </summary>
        private static ZeitkapselEinst E
        {
            get { return Spiele.Einst == null ? new ZeitkapselEinst() : Spiele.Einst().zeitkapsel; }
        }
        /// <summary>
        /// Set by Oeffnen or Laden; only Leeren and Laden can clear it.
        /// </summary>
        public static bool Offen { get { lock (sperre) return geoeffnet != null; } }
        public static int Anzahl { get { lock (sperre) return liste.Count; } }
        // "!kapsel <text>" hinterlegen, "!vergessen" wieder heraus.
        public static void Befehl(ChatBefehl b)
        {
            // !vergessen is handled before the command filter, needs no arguments and removes by
            // sender key.
            if (b.Befehl == "vergessen") { Entfernen(b.Schluessel); return; }
            if (b.Befehl != "kapsel" && b.Befehl != "capsule") return;
            // Arguments are rejoined with single spaces, so the original spacing is lost.
            Ablegen(b.Schluessel, b.Name, b.Plattform, string.Join(" ", b.Argumente));
        }
        // Kanalpunkte mit vereinbartem Titel als Kurzform ("Botschaft: ...").
        public static void Alert(string art, Dictionary<string, object> a)
        {
            var e = E;
            // Ignored unless the event is kanalpunkte and a title is configured.
            if (art != "kanalpunkte" || string.IsNullOrWhiteSpace(e.kanalpunkteTitel)) return;
            var text = Json.Str(a, "text") ?? "";
            var kopf = e.kanalpunkteTitel.Trim() + ": ";
            // The prefix match ignores case: with title "Botschaft", the text "botschaft: hallo"
            // stores "hallo".
            if (!text.StartsWith(kopf, StringComparison.OrdinalIgnoreCase)) return;
            var name = Json.Str(a, "name") ?? "";
            var plattform = Json.Str(a, "plattform") ?? "twitch";
            // Sender key is the platform, a colon and the lower-cased name; the platform defaults
            // to twitch when it is absent.
            Ablegen(plattform + ":" + name.ToLowerInvariant(), name, plattform, text.Substring(kopf.Length));
        }
        /// <summary>
        /// Returns false when disabled, without Premium, without a name, with text left empty after
        /// cleaning, once opened, or when full for a new sender. Returns true after storing.
        /// </summary>
        public static bool Ablegen(string schluessel, string name, string plattform, string text)
        {
            var e = E;
            if (!e.aktiv || !Lizenz.Premium || string.IsNullOrEmpty(name)) return false;
            text = Sprachausgabe.Bereinigen(text, e.gesperrt, e.maxZeichen);
            if (text.Length == 0) return false;
            lock (sperre)
            {
                if (geoeffnet != null) return false;
                // One message per key: a resubmission overwrites in place and keeps its list
                // position.
                var alt = liste.FindIndex(x => x.schluessel == schluessel);
                if (alt < 0 && liste.Count >= Max) return false;
                var b = new Botschaft { schluessel = schluessel,
                    name = Ereignis.Saeubern(name, 40), plattform = plattform, text = text,
                    zeit = Json.Zeit(DateTimeOffset.Now) };
                if (alt >= 0) liste[alt] = b; else liste.Add(b);
                // Set only by the first message after an empty start or Leeren; replacing or
                // removing messages keeps it.
                if (versiegelt == null) versiegelt = Json.Zeit(DateTimeOffset.Now);
            }
            // Runs outside the lock and reports the raw name, not the cleaned one.
            Melden("neu", name);
            return true;
        }
        // "vergessen" entfernt die Botschaft des Einsenders.
        public static void Entfernen(string schluessel)
        {
            int n;
            lock (sperre) n = liste.RemoveAll(x => x.schluessel == schluessel);
            if (n > 0) Melden("stand", null);
        }
        /// <summary>
        /// A second call returns a notice, but an empty capsule throws ArgumentException, so manual
        /// callers must catch it.
        /// </summary>
        public static string Oeffnen()
        {
            lock (sperre)
            {
                if (geoeffnet != null) return Sprache.T("Die Zeitkapsel ist schon offen");
                if (liste.Count == 0) throw new ArgumentException(Sprache.T("Die Zeitkapsel ist leer"));
                geoeffnet = Json.Zeit(DateTimeOffset.Now);
            }
            // Anzahl is read after the lock is released and records the message count.
            StreamStory.Merken("zeitkapsel", Anzahl.ToString(CultureInfo.InvariantCulture));
            Melden("offen", null);
            return Sprache.T("Zeitkapsel geöffnet: {0} Botschaften", Anzahl);
        }
        public static void Leeren()
        {
            lock (sperre) { liste.Clear(); versiegelt = null; geoeffnet = null; }
            Melden("stand", null);
        }
        // Öffnet ab dem eingestellten Tag von selbst.
        public static void SitzungNeu()
        {
            // Opens only when enabled, with Premium, when oeffnenAm parses exactly as yyyy-MM-dd,
            // today's local date is on or after it, and the capsule is closed and not empty.
            var e = E; DateTime tag;
            if (!e.aktiv || !Lizenz.Premium
                || !DateTime.TryParseExact(e.oeffnenAm ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out tag) || DateTime.Now.Date < tag.Date || Offen || Anzahl == 0) return;
            Oeffnen();
        }
        /// <summary>
        /// Schedules a save, then broadcasts the public summary tagged with the phase and the name.
        /// </summary>
        private static void Melden(string phase, string name)
        {
            Spiele.SpaeterSpeichern(Datei, Speicherstand);
            var o = Objekt(); o["phase"] = phase; o["name"] = name;
            Zentrale.Senden("zeitkapsel", o);
        }
        /// <summary>
        /// Public summary without names or texts; phase and name default to stand and null, and
        /// Melden overwrites them.
        /// </summary>
        public static Dictionary<string, object> Objekt()
        {
            var e = E;
            lock (sperre)
                return new Dictionary<string, object>
                {
                    { "aktiv", e.aktiv && Lizenz.Premium }, { "anzahl", liste.Count },
                    { "versiegelt", versiegelt }, { "geoeffnet", geoeffnet },
                    { "oeffnenAm", string.IsNullOrEmpty(e.oeffnenAm) ? null : e.oeffnenAm },
                    { "phase", "stand" }, { "name", null }
                };
        }
        // Namen und Texte erst nach dem Öffnen.
        public static Dictionary<string, object> Inhalt()
        {
            // The message list stays empty until the capsule is opened.
            var o = Objekt();
            lock (sperre)
                o["botschaften"] = geoeffnet == null ? new List<object>()
                    : liste.Select(x => (object)new Dictionary<string, object> { { "name", x.name }, { "plattform", x.plattform }, { "text", x.text }, { "zeit", x.zeit } }).ToList();
            return o;
        }
        /// <summary>
        /// Keeps the sender keys, which Objekt and Inhalt leave out, so replacement and removal
        /// still work after a reload.
        /// </summary>
        private static object Speicherstand()
        {
            lock (sperre)
                return new Dictionary<string, object>
                {
                    { "versiegelt", versiegelt }, { "geoeffnet", geoeffnet },
                    { "liste", liste.Select(x => (object)new Dictionary<string, object>
                        { { "schluessel", x.schluessel }, { "name", x.name }, { "plattform", x.plattform },
                          { "text", x.text }, { "zeit", x.zeit } }).ToList() }
                };
        }
        /// <summary>
        /// Loaded entries are cleaned again, with 40 characters for names and 500 for texts.
        /// Take(Max) runs before dropping entries with an empty key or text, so fewer than Max may
        /// remain.
        /// </summary>
        public static void Laden()
        {
            var d = Spiele.Laden(Datei); if (d == null) return;
            lock (sperre)
            {
                versiegelt = Json.Str(d, "versiegelt");
                // A stored opening time keeps the capsule open across restarts.
                geoeffnet = Json.Str(d, "geoeffnet");
                liste = ((Json.Hole(d, "liste") as System.Collections.IEnumerable) ?? new object[0])
                    .OfType<Dictionary<string, object>>().Take(Max).Select(x => new Botschaft
                    { schluessel = Json.Str(x, "schluessel") ?? "", name = Ereignis.Saeubern(Json.Str(x, "name") ?? "", 40),
                      plattform = Json.Str(x, "plattform") ?? "test",
                      text = Ereignis.Saeubern(Json.Str(x, "text") ?? "", 500), zeit = Json.Str(x, "zeit") })
                    .Where(x => x.schluessel.Length > 0 && x.text.Length > 0).ToList();
            }
        }
    }
}

/*
 * Runs a two-sided battle against a relay service through JSON POST requests made by the
 * replaceable Post delegate. Anlegen or Beitreten posts to /neu or /beitreten, and Uebernehmen
 * stores the code, token and side and starts a timer that calls Abgleichen every TaktMs.
 * Abgleichen posts the own points to /stand and takes the phase, times, sides and winner from the
 * reply. Alert adds points only while the phase is "laeuft". Objekt builds the overlay snapshot,
 * and Melden sends it only when its JSON text changed. Shared fields sit under one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net.Http;
using System.Text;

namespace ElraVel
{
    /// <summary>
    /// The name is sent as the own channel name and falls back as in Name(); dauerMin is sent only
    /// when a battle is created.
    /// </summary>
    public class BattleEinst
    {
        public string name = "";   // wie der eigene Kanal im Battle heißt
        public int dauerMin = 10;  // Dauer des Battles in Minuten
    }

    /// <summary>
    /// Battles zwischen zwei Nutzern: beide Seiten sammeln Punkte aus ihren Unterstützungs-
    /// ereignissen, ein Relay-Dienst führt den Stand beider Seiten zusammen und bestimmt
    /// Phase und Sieger.
    /// </summary>
    public static class StreamBattle
    {
        public static string RelayAdresse = "https://battle-relay.example/api/battle";
        // austauschbar; Vorgabe ist HttpPost
        public static Func<string, Dictionary<string, object>, Tuple<int, Dictionary<string, object>>>
            Post = HttpPost;
        public static Func<Einstellungen> Einst;
        private static readonly HttpClient http = Netz.Client();
        /// <summary>
        /// Read when Uebernehmen creates the timer, so a change takes effect with the next battle.
        /// </summary>
        public static int TaktMs = 2000;          // wie oft nachgefragt wird, solange ein Battle läuft

        private static readonly object sperre = new object();
        /// <summary>
        /// A null code means no battle; Aktiv, Abgleichen and Objekt test it.
        /// </summary>
        private static string code, token;        // null = kein Battle
        private static int seite = -1;            // 0 oder 1, die eigene Seite laut Server
        /// <summary>
        /// Also becomes "weg" after a 401 or 404, and null after Verlassen, which Objekt shows as
        /// "aus".
        /// </summary>
        private static string phase;              // warten | bereit | laeuft | ende
        private static string fehler;             // letzter Grund, warum der Abgleich gescheitert ist
        private static double eigene;
        private static long start, ende;          // unix-ms, Serveruhr
        /// <summary>
        /// Example: the server reports jetzt 1,000,500 while the device reads 1,000,000, so versatz
        /// is 500, and a server ende of 1,060,500 is shown as 1,060,000 device time.
        /// </summary>
        private static long versatz;              // Serveruhr minus Gerät
        private static Timer takt;
        private static int sieger = -2;           // -2 noch offen, -1 gleichauf, 0/1 die Seite
        private static List<KeyValuePair<string, double>> seiten = new List<KeyValuePair<string, double>>();
        /// <summary>
        /// JSON text of the last snapshot sent by Melden.
        /// </summary>
        private static string zuletztGemeldet;

        public static string Code { get { lock (sperre) return code; } }
        public static string Phase { get { lock (sperre) return phase; } }
        public static string Fehler { get { lock (sperre) return fehler; } }
        public static double Eigene { get { lock (sperre) return eigene; } }
        public static bool Aktiv { get { lock (sperre) return code != null; } }

        // ---- bedienen ----

        private static Tuple<int, Dictionary<string, object>> HttpPost(string pfad, Dictionary<string, object> daten)
        {
            // Blocks on the result. A body that isn't JSON yields an empty dictionary, so the
            // status decides; transport exceptions reach the callers, which catch them.
            using (var r = http.PostAsync(RelayAdresse + pfad,
                new StringContent(Json.Text(daten), Encoding.UTF8, "application/json")).Result)
            {
                string roh = r.Content.ReadAsStringAsync().Result;
                Dictionary<string, object> d = null;
                try { d = Json.Objekt(roh); } catch { }
                return Tuple.Create((int)r.StatusCode, d ?? new Dictionary<string, object>());
            }
        }

        private static string Fehlertext(int status, Dictionary<string, object> d)
        {
            // Maps the relay's error keys to localized text; any other key gets a generic message
            // with the status.
            switch (Json.Str(d, "fehler"))
            {
                case "unbekannt": return Sprache.T("Diesen Code gibt es nicht (oder er ist abgelaufen)");
                case "besetzt": return Sprache.T("Diesem Battle ist schon jemand beigetreten");
                case "zu-viele": return Sprache.T("Zu viele Versuche – bitte später noch einmal");
                case "nicht-eingerichtet": return Sprache.T("Der Battle-Dienst ist gerade nicht erreichbar");
                case "token": return Sprache.T("Zugang abgelehnt");
            }
            return Sprache.T("Battle-Dienst antwortet mit Fehler {0}", status);
        }

        private static string Name()
        {
            var e = Einst != null ? Einst() : null;
            // Uses the trimmed name from the settings, else the Twitch display name when signed
            // in, else a fixed default.
            string n = (e != null ? e.battle.name ?? "" : "").Trim();
            if (n.Length == 0) n = TwitchKonto.Verfuegbar && TwitchKonto.Konto.Angemeldet
                ? TwitchKonto.Konto.Anzeigename ?? "" : "";
            return n.Length == 0 ? "GlowCast" : n;
        }

        /// <summary>Legt ein neues Battle an; der Code geht an das Gegenüber.</summary>
        public static string Anlegen()
        {
            // Every failure, network errors included, surfaces as an ArgumentException with
            // localized text; state changes only on status 200.
            if (!Lizenz.Premium) throw new ArgumentException(Sprache.T("Nur mit {0} Pro", "GlowCast"));
            var e = Einst != null ? Einst() : new Einstellungen();
            Tuple<int, Dictionary<string, object>> r;
            try { r = Post("/neu", new Dictionary<string, object> { { "name", Name() }, { "dauerMin", e.battle.dauerMin } }); }
            catch (Exception) { throw new ArgumentException(Sprache.T("Der Battle-Dienst ist gerade nicht erreichbar")); }
            if (r.Item1 != 200) throw new ArgumentException(Fehlertext(r.Item1, r.Item2));
            Uebernehmen(r.Item2);
            return Sprache.T("Battle angelegt – Code {0} an dein Gegenüber geben", Code);
        }

        public static string Beitreten(string eingabe)
        {
            if (!Lizenz.Premium) throw new ArgumentException(Sprache.T("Nur mit {0} Pro", "GlowCast"));
            // Example: "ab-12 cd" becomes "AB12CD", which passes the six-character check.
            string s = (eingabe ?? "").ToUpperInvariant().Replace("-", "").Replace(" ", "");
            if (s.Length != 6) throw new ArgumentException(Sprache.T("Der Code hat 6 Zeichen"));
            Tuple<int, Dictionary<string, object>> r;
            try { r = Post("/beitreten", new Dictionary<string, object> { { "code", s }, { "name", Name() } }); }
            catch (Exception) { throw new ArgumentException(Sprache.T("Der Battle-Dienst ist gerade nicht erreichbar")); }
            if (r.Item1 != 200) throw new ArgumentException(Fehlertext(r.Item1, r.Item2));
            Uebernehmen(r.Item2);
            return Sprache.T("Beigetreten – das Battle beginnt in wenigen Sekunden");
        }

        private static void Uebernehmen(Dictionary<string, object> d)
        {
            lock (sperre)
            {
                // Replaces any previous battle completely; a missing side defaults to 0.
                code = Json.Str(d, "code");
                token = Json.Str(d, "token");
                seite = (int)(Json.Zahl(Json.Hole(d, "seite")) ?? 0);
                phase = "warten"; fehler = null; eigene = 0; sieger = -2;
                start = ende = 0;
                seiten = new List<KeyValuePair<string, double>>();
                if (takt != null) takt.Dispose();
                // The old timer is disposed first; the new one fires immediately (due time 0) and
                // then every TaktMs.
                takt = new Timer(_ => DesignWahl.Sicher(Abgleichen), null, 0, TaktMs);
            }
        }

        public static void Verlassen()
        {
            lock (sperre)
            {
                if (takt != null) { takt.Dispose(); takt = null; }
                fehler = phase = token = code = null; seite = -1; eigene = 0;
                seiten = new List<KeyValuePair<string, double>>();
            }
            zuletztGemeldet = null; // ein neues Battle muss seinen Stand erst losschicken
            // Sent directly rather than through Melden, so the inactive state goes out even if the
            // text matches.
            Zentrale.Senden("battle", Objekt());
        }

        /// <summary>Punkte, die ein eintreffendes Ereignis der eigenen Seite bringt – dieselben
        /// Zahlen wie in der Werteliste des Nutzers.</summary>
        public static void Alert(Dictionary<string, object> a)
        {
            if (Einst == null) return;
            // Uses the same point rules as the other counters, so test alerts and unknown kinds
            // give 0.
            double p = Unterstuetzung.Punkte(Einst().punkte, a);
            if (p <= 0) return;
            lock (sperre)
            {
                // Points arriving while waiting, ready or ended are dropped.
                if (phase != "laeuft") return;
                // Example: 150 bits with bits100 = 1 adds 1.5.
                eigene = Math.Round(eigene + p, 2);
            }
        }

        /// <summary>Im Takt: eigene Punkte hochschicken, Stand holen.</summary>
        public static void Abgleichen()
        {
            string c, t; double p;
            // Snapshot under the lock, with the POST outside it, so a slow relay doesn't block
            // Alert or Objekt.
            lock (sperre) { c = code; t = token; p = eigene; }
            if (c == null) return;
            Tuple<int, Dictionary<string, object>> r;
            try { r = Post("/stand", new Dictionary<string, object> { { "code", c }, { "token", t }, { "punkte", p } }); }
            catch (Exception) { lock (sperre) fehler = Sprache.T("Der Battle-Dienst ist gerade nicht erreichbar"); Melden(); return; }
            if (r.Item1 != 200)
            {
                // 401 und 404 sind keine vorübergehenden Ausfälle – dann den Abgleich beenden
                lock (sperre)
                {
                    fehler = Fehlertext(r.Item1, r.Item2);
                    // Any other non-200 status keeps polling.
                    if (r.Item1 == 404 || r.Item1 == 401) { phase = "weg"; if (takt != null) { takt.Dispose(); takt = null; } }
                }
                Melden(); return;
            }
            var d = r.Item2;
            string ph = Json.Str(d, "phase") ?? "warten";
            bool vorbei;
            lock (sperre)
            {
                // inzwischen verlassen oder ein anderes Battle: die späte Antwort verwerfen
                if (code != c) return;
                fehler = null;
                // True only for the first reply that reports "laeuft" after a different phase.
                bool lief = phase != "laeuft" && ph == "laeuft";
                if (lief) eigene = 0; // das Battle fängt bei beiden bei null an
                phase = ph;
                start = (long)(Json.Zahl(Json.Hole(d, "start")) ?? 0);
                ende = (long)(Json.Zahl(Json.Hole(d, "ende")) ?? 0);
                // Serveruhr minus Gerät, damit Start und Ende nicht von der Uhr des Geräts abhängen
                versatz = (long)(Json.Zahl(Json.Hole(d, "jetzt")) ?? 0) - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // At most two sides are kept, names go through Ereignis.Saeubern with 40, missing
                // points count as 0, and a missing list becomes empty.
                seiten = Json.Hole(d, "seiten") is System.Collections.IEnumerable lst
                    ? lst.OfType<Dictionary<string, object>>().Take(2).Select(x => new KeyValuePair<string, double>(
                        Ereignis.Saeubern(Json.Str(x, "name") ?? "", 40), Json.Zahl(Json.Hole(x, "punkte")) ?? 0)).ToList()
                    : new List<KeyValuePair<string, double>>();
                // Read only in "ende"; a missing winner counts as -1 (draw).
                sieger = phase == "ende" ? (int)(Json.Zahl(Json.Hole(d, "sieger")) ?? -1) : -2;
                vorbei = phase == "ende";
                if (vorbei && takt != null) { takt.Dispose(); takt = null; }
            }
            // StoryMerken and Melden run outside the lock.
            if (vorbei) StoryMerken();
            Melden();
        }

        private static void StoryMerken()
        {
            string name;
            // Empty name for a draw or a winner index outside the side list.
            lock (sperre) name = sieger >= 0 && sieger < seiten.Count ? seiten[sieger].Key : "";
            StreamStory.Merken("battle", name);
        }

        private static void Melden()
        {
            var d = Objekt();
            string s = Json.Text(d);
            // Duplicates are detected by comparing the serialized text.
            if (s == zuletztGemeldet) return;
            zuletztGemeldet = s;
            Zentrale.Senden("battle", d);
        }

        public static Dictionary<string, object> Objekt()
        {
            List<object> liste;
            lock (sperre)
            {
                // Each side carries its name (null when empty), its points and an ich flag marking
                // the own index.
                liste = seiten.Select((x, i) => (object)new Dictionary<string, object> {
                    { "name", x.Key.Length == 0 ? null : x.Key }, { "punkte", x.Value }, { "ich", i == seite } }).ToList();
                // Start und Ende von der Serveruhr in die Gerätezeit umgerechnet
                if (seite == 1) liste.Reverse();
                return new Dictionary<string, object> {
                { "aktiv", code != null },
                { "phase", phase ?? "aus" },
                { "start", start > 0 ? Json.Zeit(DateTimeOffset.FromUnixTimeMilliseconds(start - versatz)) : null },
                { "ende", ende > 0 ? Json.Zeit(DateTimeOffset.FromUnixTimeMilliseconds(ende - versatz)) : null },
                { "seiten", liste },
                { "ergebnis", sieger == -2 ? null : sieger == -1 ? "gleich" : sieger == seite ? "sieg" : "niederlage" },
                { "jetzt", Json.Zeit(DateTimeOffset.Now) } };
            }
        }
    }
}

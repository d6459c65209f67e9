/*
 * Connects to a relay that forwards a channel's chat and support events, turns those events into
 * chat and alert messages, and keeps a live flag plus a status line current. Laufen validates the
 * channel, reuses a stored access or obtains one through Anmelden, then polls the relay in a loop
 * using a cursor. Each poll goes through Anfrage, which adds a timeout and returns status code and
 * body, and each event is dispatched by Verarbeiten. KickText turns raw chat text with emote
 * markers into visible text plus emote ranges measured in text elements. Live and Abgelehnt are
 * written by the polling loop and read for the status text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ElraVel
{
    // Kick – empfängt Chat, Abos, Geschenke und Kicks vom GlowCast-Relay.
    //
    // Der Client meldet sich mit seiner Kanalkennung an und erhält einen Zustellwert.
    // Danach fragt er das Relay in kurzen Abständen ab.
    public class Kick : Anbindung
    {
        private static readonly HttpClient http = Netz.Client();

        public static string RelayAdresse = "https://relay.example/api/kick";
        public static int AbrufMs = 2000;

        // Emote-Marker des Relays – „[emote:91783619:smh]“.
        private static readonly Regex emoteMuster = new Regex(@"\[emote:(\d+):([^\]\[]{1,60})\]");
        // Zustellwert des Relays.
        private static readonly Regex tokenMuster = new Regex(@"^\d{1,15}\.[A-Za-z0-9_-]{43}$");

        // null = unbekannt (noch keine Antwort) | true/false = öffentlicher Status bei Kick.
        public bool? Live { get; private set; }
        // Festgestellte, nicht abonnierte Ereignisarten, kommagetrennt – für die Statuszeile.
        public string Abgelehnt { get; private set; }
        /// <summary>
        /// Volatile because NeuVerbinden may set it from another thread while Laufen reads and
        /// clears it before the next login decision.
        /// </summary>
        private volatile bool neuVerbinden;
        public string Kanal = "";

        public Kick()
        {
            Name = "Kick";
            Abgelehnt = "";
        }

        public void NeuVerbinden() { neuVerbinden = true; }

        protected override async Task Laufen(CancellationToken tok)
        {
            // The channel is trimmed and lower-cased first, so " Foo " is checked and stored as
            // "foo" and compares equal to a saved access for "foo".
            string kanal = (Kanal ?? "").Trim().ToLowerInvariant();
            if (kanal.Length == 0) throw new EndgueltigException(Sprache.T("kein Kanal eingetragen"));
            if (!Regex.IsMatch(kanal, @"^[a-z0-9_-]{1,25}$"))
                throw new EndgueltigException(Sprache.T("Kanalname ungültig"));

            KickZugang zugang = KickZugang.Laden();
            // A stored access is reused only if no reconnect was requested, it exists, it belongs
            // to the same channel and it is at most 12 hours old; otherwise a fresh login replaces
            // it.
            if (neuVerbinden || zugang == null || zugang.Kanal != kanal
                || DateTime.UtcNow - zugang.VerbundenUtc > TimeSpan.FromHours(12))
            {
                neuVerbinden = false;
                zugang = await Anmelden(kanal, tok);
            }

            // seit is the relay cursor and stays null until a first response supplies one;
            // erneuert records that the last reply was an access rejection, allowing only one
            // re-login in a row.
            long? seit = null; bool erneuert = false;
            while (true)
            {
                tok.ThrowIfCancellationRequested();
                // The token is escaped for the query, and the cursor is formatted with the
                // invariant culture so digits never pick up locale-specific characters.
                string url = RelayAdresse + "/ereignisse?token=" + Uri.EscapeDataString(zugang.Token)
                    + (seit.HasValue ? "&seit=" + seit.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "");
                var r = await Anfrage(() => http.GetAsync(url, HttpCompletionOption.ResponseContentRead, tok), tok);

                // Zugang ungültig – neu anmelden.
                if (r.Key == 401 || r.Key == 409)
                {
                    // A second rejection right after a re-login ends the run instead of looping
                    // through logins forever.
                    if (erneuert) throw new Exception(Sprache.T("Relay lehnt den Zugang ab"));
                    erneuert = true;
                    KickZugang.Loeschen();
                    zugang = await Anmelden(kanal, tok);
                    // Resetting the cursor means the first response after re-login again only sets
                    // the cursor and its events are skipped.
                    seit = null; continue;
                }
                if (r.Key == 429) throw new Exception(Sprache.T("zu viele Abrufe beim Relay"));
                if (r.Key != 200) throw new Exception(Sprache.T("Relay antwortet mit HTTP {0}", r.Key));
                // Any successful poll clears the flag, so a later rejection gets another single
                // re-login.
                erneuert = false;

                Dictionary<string, object> antwort;
                try { antwort = Json.Objekt(r.Value); }
                catch (Exception) { throw new Exception(Sprache.T("Antwort des Relays unlesbar")); }
                // Events are only handled once a cursor exists, so the backlog in the very first
                // response is dropped rather than replayed.
                if (seit.HasValue)
                    foreach (object o in Json.Hole(antwort, "ereignisse") as IList ?? new ArrayList())
                        Verarbeiten(o as Dictionary<string, object>);
                double? zeiger = Json.Zahl(Json.Hole(antwort, "letzte"));
                // A missing or negative "letzte" leaves the previous cursor in place.
                if (zeiger.HasValue && zeiger.Value >= 0) seit = (long)zeiger.Value;
                object live = Json.Hole(antwort, "live");
                if (live is bool) Live = (bool)live;
                // Six status texts are chosen by the three-state Live value and whether any event
                // kinds were refused, e.g. Live true with Abgelehnt "follow" yields the live
                // variant with the refused list appended.
                Status(Zustand.Verbunden, Live == true
                    ? (Abgelehnt.Length > 0 ? "verbunden mit kick.com/{0} · live · nicht abonniert: {1}" : "verbunden mit kick.com/{0} · live")
                    : (Live == false
                        ? (Abgelehnt.Length > 0 ? "verbunden mit kick.com/{0} · offline · nicht abonniert: {1}" : "verbunden mit kick.com/{0} · offline")
                        : (Abgelehnt.Length > 0 ? "verbunden mit kick.com/{0} · nicht abonniert: {1}" : "verbunden mit kick.com/{0}")), kanal, Abgelehnt);
                await Task.Delay(AbrufMs, tok);
            }
        }

        private static async Task<KeyValuePair<int, string>> Anfrage(Func<Task<HttpResponseMessage>> senden, CancellationToken tok)
        {
            Task<HttpResponseMessage> anfrage = senden();
            // The request is raced against a 15 second delay; if the delay finishes first, a
            // cancelled token raises cancellation, otherwise a timeout error is thrown.
            if (await Task.WhenAny(anfrage, Task.Delay(15000, tok)) != anfrage)
            {
                tok.ThrowIfCancellationRequested();
                throw new Exception(Sprache.T("Relay antwortet nicht"));
            }
            HttpResponseMessage antwort;
            try { antwort = await anfrage; }
            catch (HttpRequestException) { throw new Exception(Sprache.T("GlowCast-Relay nicht erreichbar")); }
            // The response is disposed after the body is read, and the caller gets the numeric
            // status code paired with the body text.
            using (antwort)
            {
                System.Net.HttpStatusCode code = antwort.StatusCode;
                string inhalt = await antwort.Content.ReadAsStringAsync();
                return new KeyValuePair<int, string>((int)code, inhalt);
            }
        }

        private async Task<KickZugang> Anmelden(string slug, CancellationToken tok)
        {
            Status(Zustand.Verbindet, "meldet kick.com/{0} beim Relay an …", slug);
            string koerper = Json.Text(new Dictionary<string, object> { { "kanal", slug } });
            var r = await Anfrage(() => http.PostAsync(RelayAdresse + "/verbinden",
                new StringContent(koerper, Encoding.UTF8, "application/json"), tok), tok);
            Dictionary<string, object> antwort = null;
            // Parse errors are swallowed so that error status codes are still mapped below even
            // when the body is not JSON.
            try { antwort = Json.Objekt(r.Value); } catch (Exception) { }
            string fehler = antwort != null ? Json.Str(antwort, "fehler") : null;
            switch (r.Key)
            {
                case 200: break;
                case 400: throw new EndgueltigException(Sprache.T("Kanalname ungültig"));
                case 404: throw new EndgueltigException(Sprache.T("Kanal \"{0}\" bei Kick nicht gefunden", slug));
                case 429: throw new EndgueltigException(Sprache.T("zu viele Verbindungsversuche – in einer Stunde erneut „Neu verbinden“"));
                // A 503 is told apart by the relay's "fehler" field: only "nicht-eingerichtet"
                // gives the setup message.
                case 503: throw new Exception(fehler == "nicht-eingerichtet"
                    ? Sprache.T("Relay ist noch nicht eingerichtet")
                    : Sprache.T("Relay vorübergehend gestört"));
                // Any unlisted status includes the cleaned "fehler" text, cut to 40 characters,
                // after the code.
                default: throw new Exception(Sprache.T("Relay antwortet mit HTTP {0}", r.Key + (fehler != null ? " (" + Ereignis.Saeubern(fehler, 40) + ")" : "")));
            }
            string token = antwort != null ? Json.Str(antwort, "token") : null;
            if (token == null || !tokenMuster.IsMatch(token))
                throw new Exception(Sprache.T("Antwort des Relays unvollständig"));
            List<string> abgelehnt = new List<string>();
            // At most ten refused event kinds are kept, each cleaned to 60 characters, and empty
            // entries are skipped.
            if (Json.Hole(antwort, "abgelehnt") is IList liste)
            foreach (object o in liste)
            {
                string s = Ereignis.Saeubern(o as string, 60);
                if (!string.IsNullOrEmpty(s) && abgelehnt.Count < 10) abgelehnt.Add(s);
            }
            Abgelehnt = string.Join(", ", abgelehnt);
            if (abgelehnt.Count > 0) Protokoll.Schreibe("Kick: Abos abgelehnt: " + Abgelehnt);
            var zugang = new KickZugang
            {
                Kanal = slug,
                BroadcasterId = antwort != null ? Json.Str(antwort, "broadcasterId") ?? "" : "",
                Token = token,
                VerbundenUtc = DateTime.UtcNow
            };
            // The new access is saved before it is returned, so the next Laufen can reuse it
            // within the 12 hour window.
            KickZugang.Speichern(zugang);
            return zugang;
        }

        private void Verarbeiten(Dictionary<string, object> e)
        {
            // Entries in the event list that are not objects arrive here as null and are ignored.
            if (e == null) return;
            string name = Ereignis.Saeubern(Json.Str(e, "name"), 40);
            switch (Json.Str(e, "typ"))
            {
                case "chat":
                    {
                        List<string> abzeichen = new List<string>();
                        if (Json.Hole(e, "abzeichen") is IList liste)
                            foreach (object o in liste)
                            {
                                string art = o as string;
                                // Only four badge kinds are passed on; "subscriber" and "founder"
                                // both become "abonnent", unknown kinds are dropped, and
                                // duplicates are added once.
                                string a = art == "broadcaster" ? "broadcaster"
                                    : art == "moderator" ? "moderator"
                                    : art == "vip" ? "vip"
                                    : (art == "subscriber" || art == "founder") ? "abonnent" : null;
                                if (a != null && !abzeichen.Contains(a)) abzeichen.Add(a);
                            }
                        string nachricht = KickText(Json.Str(e, "text") ?? "", out var emotes);
                        // A message that is empty after emote handling and cleaning produces no
                        // chat entry and does not raise the message count.
                        if (nachricht.Length == 0) break;
                        // The relay's "mid" is preferred, with "id" as fallback, and the result is
                        // prefixed with "kk-" to form the chat entry id.
                        string mid = Ereignis.Saeubern(Json.Str(e, "mid") ?? Json.Str(e, "id"), 80);
                        Nachrichten++;
                        Zentrale.Senden("chat", Ereignis.Chat("kk-" + mid, "kick",
                            string.IsNullOrEmpty(name) ? "?" : name,
                            Json.Str(e, "farbe"), nachricht, abzeichen, emotes));
                        break;
                    }
                case "bann":
                    if (string.IsNullOrEmpty(name)) break;
                    // A ban sends a delete request keyed by user name only.
                    Zentrale.Senden("chat-loeschen", new Dictionary<string, object> { { "name", name } });
                    break;
                case "follow":
                    if (string.IsNullOrEmpty(name)) break;
                    Zentrale.Senden("alert", Ereignis.Alert("follow", "kick", name));
                    break;
                case "sub":
                case "resub":
                    {
                        if (string.IsNullOrEmpty(name)) break;
                        double? monateKick = Json.Zahl(Json.Hole(e, "monate"));
                        // Month counts outside 0 to 9999 or missing are sent as null; e.g. 12.0
                        // becomes 12.
                        int? monateAnzeige = monateKick != null && monateKick.Value >= 0 && monateKick.Value < 10000
                            ? (int?)monateKick.Value : null;
                        Zentrale.Senden("alert", Ereignis.Alert(Json.Str(e, "typ"), "kick",
                            name, monate: monateAnzeige));
                        break;
                    }
                case "geschenk":
                    {
                        double? anzahl = Json.Zahl(Json.Hole(e, "anzahl"));
                        Zentrale.Senden("alert", Ereignis.Alert("geschenk", "kick",
                            string.IsNullOrEmpty(name) ? Sprache.T("Anonym") : name,
                            menge: anzahl != null && anzahl.Value >= 1 && anzahl.Value <= 10000 ? Math.Floor(anzahl.Value) : 1));
                        break;
                    }
                case "kicks":
                    double? kicks = Json.Zahl(Json.Hole(e, "menge"));
                    // A missing, negative or over one billion amount drops the whole event.
                    if (kicks == null || kicks.Value < 0 || kicks.Value > 1000000000) break;
                    string geschenkname = Ereignis.Saeubern(Json.Str(e, "geschenk"), 40);
                    string notiz = Ereignis.Saeubern(Json.Str(e, "text"), 300);
                    // Gift name and note are joined as "name: note" when both exist, e.g. "Rocket"
                    // and "gg" give "Rocket: gg"; otherwise whichever is present is used.
                    string meldung = string.IsNullOrEmpty(geschenkname) ? notiz
                        : string.IsNullOrEmpty(notiz) ? geschenkname : geschenkname + ": " + notiz;
                    // The amount is floored and sent as a "bits" alert.
                    Zentrale.Senden("alert", Ereignis.Alert("bits", "kick",
                        string.IsNullOrEmpty(name) ? Sprache.T("Anonym") : name, menge: Math.Floor(kicks.Value),
                        text: Ereignis.Saeubern(meldung, 300)));
                    break;
                case "live":
                    object live = Json.Hole(e, "live");
                    if (live is bool) Live = (bool)live;
                    break;
            }
        }

        // Kick-Text mit Emote-Markern → sichtbarer Text + Platzhalter.
        public static string KickText(string roh, out List<Dictionary<string, object>> emotes)
        {
            // Emote ranges count text elements of the visible text, not UTF-16 units, so positions
            // hold for characters made of surrogate pairs.
            emotes = new List<Dictionary<string, object>>();
            roh = Ereignis.ChatText(roh, 2000);
            var sb = new StringBuilder();
            int stelle = 0, zeichenBisher = 0;
            foreach (Match m in emoteMuster.Matches(roh))
            {
                // Text before each marker is copied unchanged and counted; the marker is replaced
                // by its name, and the emote covers that name inclusively. For "hi [emote:1:smh]
                // yo", if ChatText leaves it as is, the result is "hi smh yo" with an emote from 3
                // to 5.
                string vorher = roh.Substring(stelle, m.Index - stelle);
                sb.Append(vorher);
                zeichenBisher += new StringInfoLaenge(vorher).Laenge;
                string name = m.Groups[2].Value;
                int nLaenge = new StringInfoLaenge(name).Laenge;
                // Emotes ab 60 Einträgen weglassen.
                if (nLaenge > 0 && emotes.Count < 60)
                    emotes.Add(Ereignis.Emote(zeichenBisher, zeichenBisher + nLaenge - 1,
                        "https://files.kick.com/emotes/" + m.Groups[1].Value + "/fullsize"));
                sb.Append(name);
                zeichenBisher += nLaenge;
                stelle = m.Index + m.Length;
            }
            // The text after the last marker is kept, and the whole string is cleaned again with a
            // 500 limit.
            sb.Append(roh.Substring(stelle));
            string nachricht = Ereignis.ChatText(sb.ToString(), 500);
            int laenge = new StringInfoLaenge(nachricht).Laenge;
            // Emotes whose end lies at or past the final length are removed, since the second
            // cleaning may have shortened the text.
            emotes.RemoveAll(e => (int)e["bis"] >= laenge);
            return nachricht;
        }
    }
}

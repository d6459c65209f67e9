/*
 * Keeps a Twitch EventSub websocket session open for the signed-in account and turns its
 * notifications into messages sent through Zentrale. Laufen opens the socket at WsAdresse, waits
 * in Willkommen for the session id and keepalive time, has Abonnieren post one Helix subscription
 * per AboListe row for that session, then loops over incoming messages. Notifications pass the
 * duplicate filter in Benachrichtigung and are then mapped by the static Abbilden, which needs no
 * socket. Reconnect requests switch to a new socket, and revocations are recorded in Fehlend,
 * which Statustext counts. AboListe has 18 rows, and its six rows marked "1" alone decide
 * Abonniert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace ElraVel
{
    /// <summary>
    /// Twitch-EventSub als Anbindung «Twitch-Konto» — die Live-Ereignisse vom Konto.
    ///
    /// Die EventSub-Websocket wird lokal aufgemacht (wss://eventsub.wss.twitch.tv/ws),
    /// Twitch schickt Willkommen (session_welcome) mit Sitzungs-Kennung und Watchdog-Zeit.
    /// Dann werden die Ereignisse zum Kundenkonto als Abo angelegt — per Helix-POST
    /// /eventsub/subscriptions mit dem vorhandenen Token.
    /// Die Benachrichtigungen kommen in dieselbe Websocket und werden übersetzt:
    /// Folger → «alert»/follow, Sub → sub, Re-Sub + Geschenk + Bits → diese Arten,
    /// Raid → raid. Kanalpunkte, Hype-Zug, Umfrage, Vorhersage und Werbung
    /// liegen hinter Lizenz.Premium.
    ///
    /// Doppelt zugestellte Benachrichtigungen werden anhand ihrer Kennung
    /// 10 Minuten lang verworfen.
    ///
    /// Reconnect (session_reconnect): die Nachfolge-Sitzung wird erst aufgebaut
    /// und begrüßt, die alte Sitzung erst danach geschlossen.
    ///
    /// Ein revocation-Ereignis (Abo entzogen) wird als fehlendes Abo vermerkt.
    /// </summary>
    public class TwitchEventSub : Anbindung
    {
        public const int MaxNachricht = 512 * 1024;
        /// <summary>
        /// Used for the first connection of every Laufen run, and read by AdresseOk, which accepts
        /// loopback reconnect targets only while this address is itself loopback.
        /// </summary>
        public static string WsAdresse =
            "wss://eventsub.wss.twitch.tv/ws";  // für Reconnect
        // Abos, die beim Verbinden angelegt werden.
        private static readonly string[][] AboListe = new string[][]
        {
            // Art, Version, Rollen, Grundereignis(1/0). b=Broadcaster, m=Moderator, r=to_broadcaster
            new[] { "channel.follow", "2", "bm", "1" },  // v2: braucht moderator_user_id
            new[] { "channel.subscribe", "1", "b", "1" },
            new[] { "channel.subscription.message", "1", "b", "1" },
            new[] { "channel.subscription.gift", "1", "b", "1" },
            new[] { "channel.cheer", "1", "b", "1" },
            new[] { "channel.raid", "1", "r", "1" },
            new[] { "channel.channel_points_custom_reward_redemption.add", "1", "b", "0" },
            new[] { "channel.hype_train.begin", "2", "b", "0" },
            new[] { "channel.hype_train.progress", "2", "b", "0" },
            new[] { "channel.hype_train.end", "2", "b", "0" },
            new[] { "channel.poll.begin", "1", "b", "0" },
            new[] { "channel.poll.progress", "1", "b", "0" },
            new[] { "channel.poll.end", "1", "b", "0" },
            new[] { "channel.prediction.begin", "1", "b", "0" },
            new[] { "channel.prediction.progress", "1", "b", "0" },
            new[] { "channel.prediction.lock", "1", "b", "0" },
            new[] { "channel.prediction.end", "1", "b", "0" },
            new[] { "channel.ad_break.begin", "1", "b", "0" },
        };

        /// <summary>
        /// Volatile, so reads through Abonniert see the latest write without a lock. Laufen clears
        /// it at start and in its finally block, and Abonnieren sets it from the base-row results.
        /// It is cleared again when a base-row type is revoked.
        /// </summary>
        private volatile bool abonniert;
        public bool Abonniert { get { return abonniert; } }   // alle Grund-Abos aktiv
        /// <summary>
        /// Guarded by locking the list itself. Abonnieren replaces its whole content after each
        /// subscription pass, and revocation messages append to it. Statustext reads only its
        /// count.
        /// </summary>
        public List<string> Fehlend { get; private set; }  // abgelehnte/fehlende Abos (wörtlich)
        /// Wieviele Abos angelegt sind.
        public int AngelegteAbos { get; private set; }
        /// Schlüssel: Nachrichtenkennung, Wert: Zeitpunkt des Eintreffens —
        /// was älter als 10 Minuten ist, wird verworfen.
        private readonly Dictionary<string, DateTime> gesehen =
            new Dictionary<string, DateTime>();

        /// <summary>
        /// The name set here is also the prefix of every log line this class writes.
        /// </summary>
        public TwitchEventSub()
        {
            Name = "Twitch-Konto";
            Fehlend = new List<string>();
        }

        /// <summary>
        /// Runs only for "notification" messages from the Laufen loop. The message_id is looked up
        /// before any pruning, so a stored id keeps being rejected even past 10 minutes until a
        /// different new id triggers the cleanup. Messages without an id skip the filter entirely
        /// and are never treated as duplicates.
        /// </summary>
        private void Benachrichtigung(Dictionary<string, object> n)
        {
            string kennung = Json.Str(n, "metadata.message_id");
            if (!string.IsNullOrEmpty(kennung))
            {
                lock (gesehen)
                {
                    DateTime jetzt = DateTime.UtcNow;
                    if (gesehen.ContainsKey(kennung)) return;  // doppelt zugestellt
                    // Pruning happens on every new id, so the dictionary holds only ids seen
                    // within roughly the last 10 minutes, plus stale ones that wait for the next
                    // new id.
                    foreach (string alt in gesehen
                                 .Where(kv => jetzt - kv.Value > TimeSpan.FromMinutes(10))
                                 .Select(kv => kv.Key).ToList())
                        gesehen.Remove(alt);
                    gesehen[kennung] = jetzt;
                }
            }
            // Counted once the duplicate check has passed, even if the message is then dropped for
            // lacking a type or an event object.
            Nachrichten++;
            // The type in the payload comes first, and the metadata field is the fallback when the
            // payload has none.
            string typ = Json.Str(n, "payload.subscription.type") ?? Json.Str(n, "metadata.subscription_type");
            var ereignis = Json.Hole(n, "payload.event") as Dictionary<string, object>;
            if (typ == null || ereignis == null) return;
            try
            {
                // Mapping errors are logged here and not rethrown, so one malformed event cannot
                // end the receive loop in Laufen.
                Abbilden(typ, ereignis);
            }
            catch (Exception ex)
            {
                Protokoll.Schreibe("Twitch-Konto: Ereignis " + typ + " nicht lesbar: " + ex.Message);
            }
        }

        /// <summary>
        /// Übersetzung eines Ereignisses in Meldungen an die Zentrale
        /// (eigene Funktion, damit sie ohne Websocket prüfbar ist).
        /// </summary>
        public static void Abbilden(string typ, Dictionary<string, object> e)
        {
            // The six base types are always mapped, and every other type falls into default, where
            // it is mapped only while Lizenz.Premium is true. Types not listed anywhere are
            // ignored.
            switch (typ)
            {
                case "channel.follow":
                    Zentrale.Senden("alert", Ereignis.Alert("follow", "twitch",
                        NutzerName(e, "user_name", "user_login")));
                    break;
                case "channel.subscribe":
                {
                    // When is_gift is missing or is not a bool, the test is false and the sub is
                    // reported. A gifted sub is skipped here because channel.subscription.gift
                    // reports it.
                    if (Json.Hole(e, "is_gift") as bool? == true) break; // Geschenk kommt separat
                    Zentrale.Senden("alert", Ereignis.Alert("sub", "twitch",
                        NutzerName(e, "user_name", "user_login")));
                    break;
                }
                case "channel.subscription.message":
                {
                    // Months are kept only when 0 < value < 10000, and the int cast truncates: 12
                    // gives 12, 12.7 gives 12, and 0, a negative value or a missing field gives
                    // null.
                    double? monateRoh = Json.Zahl(Json.Hole(e, "cumulative_months"));
                    int? monate = (monateRoh.HasValue && monateRoh.Value > 0
                                   && monateRoh.Value < 10000) ? (int?)monateRoh.Value : null;
                    Zentrale.Senden("alert", Ereignis.Alert("resub", "twitch",
                        NutzerName(e, "user_name", "user_login"), null, monate,
                        Ereignis.Saeubern(Json.Str(e, "message.text"), 300)));
                    break;
                }
                case "channel.subscription.gift":
                {
                    // An anonymous gift is shown under the translated "Anonym" text in place of
                    // the user's name.
                    bool anonym = Json.Hole(e, "is_anonymous") as bool? == true;
                    string name = anonym ? Sprache.T("Anonym")
                                  : NutzerName(e, "user_name", "user_login");
                    Zentrale.Senden("alert", Ereignis.Alert("geschenk", "twitch",
                        name, Math.Max(1, Zahl(e, "total"))));
                    break;
                }
                case "channel.cheer":
                {
                    bool anonym = Json.Hole(e, "is_anonymous") as bool? == true;
                    string name = anonym ? Sprache.T("Anonym")
                                  : NutzerName(e, "user_name", "user_login");
                    Zentrale.Senden("alert", Ereignis.Alert("bits", "twitch", name,
                        Zahl(e, "bits"), null, Ereignis.Saeubern(Json.Str(e, "message"), 300)));
                    break;
                }
                case "channel.raid":
                    // The raider's name comes from the from_broadcaster fields, with the viewer
                    // count passed through Zahl.
                    var raid = Ereignis.Alert("raid", "twitch",
                        NutzerName(e, "from_broadcaster_user_name", "from_broadcaster_user_login"),
                        Zahl(e, "viewers"));
                    // The "login" key is added to the alert only when Shoutout.LoginAus returns a
                    // non-null value for the raider's login.
                    string anmeldung = Shoutout.LoginAus(Json.Str(e, "from_broadcaster_user_login"));
                    if (anmeldung != null) raid["login"] = anmeldung;
                    Zentrale.Senden("alert", raid);
                    break;
                default:
                {
                    // Gate for every non-base type. Without Premium these events are dropped after
                    // the duplicate filter, even though Abonnieren still subscribes to them.
                    if (!Lizenz.Premium) break;  // Kanalpunkte/Hype-Zug/Umfrage/Vorhersage/Werbung = Premium
                    switch (typ)
                    {
                        case "channel.channel_points_custom_reward_redemption.add":
                        {
                            string titel = Ereignis.Saeubern(Json.Str(e, "reward.title"), 100) ?? "";
                            string eingabe = Ereignis.Saeubern(Json.Str(e, "user_input"), 200);
                            // The viewer's input is appended only when present. For example, title
                            // "Hydrate" with input "now" gives "Hydrate: now", and with no input
                            // just "Hydrate".
                            string was = string.IsNullOrEmpty(eingabe) ? titel : titel + ": " + eingabe;
                            Zentrale.Senden("alert", Ereignis.Alert("kanalpunkte", "twitch",
                                NutzerName(e, "user_name", "user_login"),
                                Zahl(e, "reward.cost"), null, Ereignis.Saeubern(was, 300)));
                            break;
                        }
                        case "channel.hype_train.begin":
                        case "channel.hype_train.progress":
                        case "channel.hype_train.end":
                        {
                            // Phase comes from the type suffix: ".begin" gives "start", ".end"
                            // gives "ende", and anything else gives "fortschritt". On "ende" the
                            // end time is read from ended_at, otherwise from expires_at.
                            bool ende = typ.EndsWith(".end", StringComparison.Ordinal);
                            Zentrale.Senden("hypetrain", new Dictionary<string, object>
                            {
                                { "phase", typ.EndsWith(".begin", StringComparison.Ordinal) ? "start"
                                           : (ende ? "ende" : "fortschritt") },
                                { "stufe", (int)Math.Max(1, Zahl(e, "level")) },
                                { "gesamt", Zahl(e, "total") },
                                { "fortschritt", Zahl(e, "progress") },
                                { "ziel", Zahl(e, "goal") },
                                { "endetUm", Zeit(Json.Str(e, ende ? "ended_at" : "expires_at")) },
                                { "beitraege", Beitraege(Json.Hole(e, "top_contributions")) },
                                { "letzter", Json.Hole(e, "last_contribution") is Dictionary<string, object> lc
                                             ? Beitrag(lc) : null }
                            });
                            break;
                        }
                        case "channel.poll.begin":
                        case "channel.poll.progress":
                        case "channel.poll.end":
                        {
                            bool ende = typ.EndsWith(".end", StringComparison.Ordinal);
                            var optionen = new List<Dictionary<string, object>>();
                            // Non-object entries are skipped, and at most the first 10 choices are
                            // sent. Vote counts pass through Zahl, so an invalid count becomes 0.
                            if (Json.Hole(e, "choices") is System.Collections.IEnumerable auswahl)
                                foreach (var w in auswahl.OfType<Dictionary<string, object>>().Take(10))
                                    optionen.Add(new Dictionary<string, object> {
                                        { "id", Ereignis.Saeubern(Json.Str(w, "id"), 80) },
                                        { "titel", Ereignis.Saeubern(Json.Str(w, "title"), 60) },
                                        { "stimmen", Zahl(w, "votes") } });
                            Zentrale.Senden("umfrage", new Dictionary<string, object>
                            {
                                { "phase", typ.EndsWith(".begin", StringComparison.Ordinal) ? "start"
                                           : (ende ? "ende" : "fortschritt") },
                                { "id", Ereignis.Saeubern(Json.Str(e, "id"), 80) },
                                { "titel", Ereignis.Saeubern(Json.Str(e, "title"), 100) },
                                { "optionen", optionen },
                                { "endetUm", Zeit(Json.Str(e, ende ? "ended_at" : "ends_at")) },
                                { "status", Ereignis.Saeubern(Json.Str(e, "status"), 20) }
                            });
                            break;
                        }
                        case "channel.prediction.begin":
                        case "channel.prediction.progress":
                        case "channel.prediction.lock":
                        case "channel.prediction.end":
                        {
                            // Same suffix mapping as the other Premium cases, with one extra
                            // phase: ".lock" gives "gesperrt".
                            string phase = typ.EndsWith(".begin", StringComparison.Ordinal) ? "start"
                                           : typ.EndsWith(".lock", StringComparison.Ordinal) ? "gesperrt"
                                           : typ.EndsWith(".end", StringComparison.Ordinal) ? "ende"
                                           : "fortschritt";
                            var ergebnisse = new List<Dictionary<string, object>>();
                            if (Json.Hole(e, "outcomes") is System.Collections.IEnumerable ausgaenge)
                                foreach (var w in ausgaenge.OfType<Dictionary<string, object>>().Take(10))
                                    ergebnisse.Add(new Dictionary<string, object> {
                                        { "id", Ereignis.Saeubern(Json.Str(w, "id"), 80) },
                                        { "titel", Ereignis.Saeubern(Json.Str(w, "title"), 60) },
                                        { "farbe", Json.Str(w, "color") == "pink" ? "pink" : "blue" },
                                        { "punkte", Zahl(w, "channel_points") },
                                        { "nutzer", Zahl(w, "users") } });
                            // An empty or missing winner id is sent as null, not as an empty
                            // string.
                            string gewinner = Ereignis.Saeubern(Json.Str(e, "winning_outcome_id"), 80);
                            Zentrale.Senden("vorhersage", new Dictionary<string, object>
                            {
                                { "phase", phase },
                                { "id", Ereignis.Saeubern(Json.Str(e, "id"), 80) },
                                { "titel", Ereignis.Saeubern(Json.Str(e, "title"), 100) },
                                { "ergebnisse", ergebnisse },
                                { "endetUm", Zeit(Json.Str(e, "locks_at")) },
                                { "gewinner", string.IsNullOrEmpty(gewinner) ? null : gewinner },
                                { "status", Ereignis.Saeubern(Json.Str(e, "status"), 20) }
                            });
                            break;
                        }
                        case "channel.ad_break.begin":
                            // Passes the duration in seconds, the is_automatic flag (false unless
                            // it is a bool true) and a constant true.
                            Werbung.Begonnen(Zahl(e, "duration_seconds"),
                                             Json.Hole(e, "is_automatic") as bool? == true, true);
                            break;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// The display-name field is tried first and the login field second, each passed through
        /// Saeubern with limit 40. When both are empty the result is the fixed "Jemand".
        /// </summary>
        private static string NutzerName(Dictionary<string, object> e, string feld, string ersatz)
        {
            string wert = Ereignis.Saeubern(Json.Str(e, feld), 40);
            if (string.IsNullOrEmpty(wert)) wert = Ereignis.Saeubern(Json.Str(e, ersatz), 40);
            return string.IsNullOrEmpty(wert) ? "Jemand" : wert;
        }

        /// <summary>
        /// Returns 0 for a missing value, a non-number, a negative number or anything at or above
        /// 1e12. For example, -5 gives 0 and 250 gives 250.
        /// </summary>
        private static double Zahl(Dictionary<string, object> e, string pfad)
        {
            double? z = Json.Zahl(Json.Hole(e, pfad));
            return (z != null && z.Value >= 0 && z.Value < 1e12) ? z.Value : 0;
        }

        /// <summary>
        /// Parses with the invariant culture and AssumeUniversal, so a timestamp without an offset
        /// is read as UTC. Null input and unparsable text both give null; otherwise the result is
        /// formatted by Json.Zeit.
        /// </summary>
        private static string Zeit(string iso)
        {
            DateTimeOffset t;
            return (iso != null && DateTimeOffset.TryParse(iso,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal, out t))
                ? Json.Zeit(t)
                : null;
        }

        /// <summary>
        /// Anything that is not enumerable gives an empty list, and at most five object entries are
        /// converted.
        /// </summary>
        private static List<Dictionary<string, object>> Beitraege(object roh)
        {
            var ergebnis = new List<Dictionary<string, object>>();
            if (!(roh is System.Collections.IEnumerable liste)) return ergebnis;
            foreach (var b in liste.OfType<Dictionary<string, object>>().Take(5))
                ergebnis.Add(Beitrag(b));
            return ergebnis;
        }

        /// <summary>
        /// The contribution type is reduced to "bits", "subscription" or "other", so unknown types
        /// never reach the receiver as they are.
        /// </summary>
        private static Dictionary<string, object> Beitrag(Dictionary<string, object> b)
        {
            string art = Json.Str(b, "type");
            return new Dictionary<string, object>
            {
                { "name", NutzerName(b, "user_name", "user_login") },
                { "art", (art == "bits" || art == "subscription") ? art : "other" },
                { "menge", Zahl(b, "total") }
            };
        }

        /// <summary>
        /// The three checks run before any socket is opened, and each failure throws
        /// EndgueltigException, while failures during the session throw plain Exception. After that
        /// the order is fixed: connect, then Welcome, then Abonnieren (it needs the session id),
        /// then the Verbunden status, then the receive loop, which only ends by throwing.
        /// </summary>
        protected override async Task Laufen(CancellationToken tok)
        {
            abonniert = false;
            TwitchKonto konto = TwitchKonto.Konto;
            if (!TwitchKonto.Verfuegbar)
                throw new EndgueltigException(Sprache.T("keine Client-ID"));
            if (!konto.Angemeldet)
                throw new EndgueltigException(Sprache.T("nicht angemeldet"));
            // Pruefen is called with true here, while the hourly check in the loop calls it with
            // false.
            if (!await konto.Pruefen(true))     // läuft das Grant noch?
                throw new EndgueltigException(Sprache.T("Twitch-Anmeldung abgelaufen – bitte neu anmelden"));

            // This variable is swapped for the new socket on reconnect, and the finally block
            // disposes whichever socket is current at exit.
            ClientWebSocket ws = new ClientWebSocket();
            try
            {
                // Erste Sitzung: vollständig normal.
                await Verbinden(ws, WsAdresse, tok);
                var willkommen = await Willkommen(ws, tok);
                // Already clamped by Willkommen to 5–600 seconds, and replaced by the new
                // session's value after each reconnect.
                int fristSekunden = willkommen.Value;
                await Abonnieren(willkommen.Key);
                Status(Zustand.Verbunden, Statustext());

                // The account check runs at most once an hour. Because it is tested only after a
                // message, it runs on the first message after the hour has passed.
                DateTime naechstePruefung = DateTime.UtcNow.AddHours(1);
                while (true)
                {
                    if (ws.State != WebSocketState.Open)
                        throw new Exception(Sprache.T("Verbindung geschlossen"));

                    // Lebenszeichen vor jedem Empfang — die Frist des Welcome
                    // gilt für den aktiven Empfang genauso.
                    string roh;
                    CancellationTokenSource inneres;
                    // A new linked source for each receive gives every message its own deadline.
                    // With a keepalive of 10 seconds, 15 seconds of silence ends the session.
                    using (inneres = CancellationTokenSource.CreateLinkedTokenSource(tok))
                    {
                        inneres.CancelAfter(
                            TimeSpan.FromSeconds(fristSekunden + 5));
                        try
                        {
                            roh = await Empfangen(ws, inneres.Token);
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation of the outer token is rethrown unchanged. Only the
                            // timeout is turned into the "no sign of life" error.
                            if (tok.IsCancellationRequested) throw;
                            throw new Exception(Sprache.T("kein Lebenszeichen von Twitch"));
                        }
                    }
                    // A null result from Empfangen is treated as the server closing the
                    // connection.
                    if (roh == null)
                        throw new Exception(Sprache.T("von Twitch getrennt"));

                    // Messages of any other type are ignored, but they still reach the hourly
                    // account check below.
                    var m = Json.Objekt(roh);
                    string art = Json.Str(m, "metadata.message_type");

                    if (art == "session_keepalive")
                    {
                        // nur Lebenszeichen, bleibt sitzen
                    }
                    else if (art == "notification")
                    {
                        Benachrichtigung(m);
                    }
                    else if (art == "session_reconnect")
                    {
                        string neu = Json.Str(m, "payload.session.reconnect_url");
                        // The reconnect URL must pass AdresseOk before any connection to it is
                        // made.
                        if (!AdresseOk(neu))
                            throw new Exception(Sprache.T("Reconnect-Adresse ungültig"));
                        // Neue Sitzung zuerst — die alte wird erst danach geschlossen.
                        ClientWebSocket ws2 = new ClientWebSocket();
                        // If the new socket fails to connect or greet, only it is disposed and the
                        // error ends Laufen. The old socket is then disposed by the finally block.
                        try
                        {
                            await Verbinden(ws2, neu, tok);
                            // Only the keepalive time of the new Welcome is kept, its session id
                            // is dropped, and Abonnieren is not called again after a reconnect.
                            fristSekunden = (await Willkommen(ws2, tok)).Value;
                        }
                        catch (Exception)
                        {
                            ws2.Dispose();
                            throw;
                        }
                        ClientWebSocket alt = ws;
                        ws = ws2;
                        // Schliessen is async void and not awaited, so the old socket's close
                        // handshake runs in the background while the loop goes on reading from
                        // ws2.
                        Schliessen(alt);
                        Protokoll.Schreibe("Twitch-Konto: Verbindung gewechselt (Reconnect)");
                    }
                    else if (art == "revocation")
                    {
                        string typ = Json.Str(m, "metadata.subscription_type");
                        string grund = Json.Str(m, "payload.subscription.status");
                        Protokoll.Schreibe("Twitch-Konto: Abo entzogen: " + typ + " (" + grund + ")");
                        lock (Fehlend) Fehlend.Add(
                            typ + ": " + Sprache.T("entzogen ({0})", grund));
                        // Only a revoked base-row type clears Abonniert. A revoked Premium type is
                        // listed in Fehlend but leaves Abonniert as it was.
                        if (AboListe.Any(a => a[0] == typ && a[3] == "1"))
                            abonniert = false;
                        Status(Zustand.Verbunden, Statustext());
                    }

                    if (DateTime.UtcNow > naechstePruefung)
                    {
                        naechstePruefung = DateTime.UtcNow.AddHours(1);
                        if (!await konto.Pruefen(false))
                            throw new EndgueltigException(
                                Sprache.T("Twitch-Anmeldung abgelaufen – bitte neu anmelden"));
                    }
                }
            }
            finally
            {
                // Runs on every exit path, including cancellation, so Abonniert never stays true
                // after the session ends.
                abonniert = false;
                ws.Dispose();
            }
        }

        // Reconnect nur per wss zu Twitch — oder lokal, wenn auch WsAdresse lokal ist
        private static bool AdresseOk(string url)
        {
            Uri u;
            if (url == null || !Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
            if (u.Scheme == "wss" && (u.Host == "eventsub.wss.twitch.tv"
                                      || u.Host.EndsWith(".twitch.tv", StringComparison.OrdinalIgnoreCase)))
                return true;
            Uri lokal;
            return Uri.TryCreate(WsAdresse, UriKind.Absolute, out lokal)
                && lokal.IsLoopback && u.IsLoopback;
        }

        /// <summary>
        /// Errors from the close handshake are swallowed, and the socket is disposed in every case.
        /// </summary>
        private async void Schliessen(ClientWebSocket ws)
        {
            try
            {
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "",
                                          CancellationToken.None);
            }
            catch (Exception) {}
            ws.Dispose();
        }

        /// <summary>
        /// Returns the session id as Key and the clamped keepalive seconds as Value. It is used
        /// both for the first session and after a reconnect.
        /// </summary>
        private static async Task<KeyValuePair<string, int>> Willkommen(ClientWebSocket ws,
                                                                         CancellationToken tok)
        {
            using (var inneres = CancellationTokenSource.CreateLinkedTokenSource(tok))
            {
                // The first message must arrive within 15 seconds, unless the outer token cancels
                // first.
                inneres.CancelAfter(15000);
                string roh;
                try { roh = await Empfangen(ws, inneres.Token); }
                catch (OperationCanceledException)
                {
                    if (tok.IsCancellationRequested) throw;
                    throw new Exception(Sprache.T("Twitch antwortet nicht (kein Welcome)"));
                }
                if (roh == null)
                    throw new Exception(Sprache.T("von Twitch getrennt"));
                var m = Json.Objekt(roh);
                // Any first message other than session_welcome, and a welcome with an empty
                // session id, both end the attempt with an error.
                if (Json.Str(m, "metadata.message_type") != "session_welcome")
                    throw new Exception(Sprache.T("unerwartete erste Nachricht"));
                string sitzung = Json.Str(m, "payload.session.id");
                if (string.IsNullOrEmpty(sitzung))
                    throw new Exception(Sprache.T("Welcome ohne Sitzung"));
                double? frist = Json.Zahl(Json.Hole(m, "payload.session.keepalive_timeout_seconds"));
                // A missing keepalive defaults to 10, and the cast truncates, so 9.9 gives 9. The
                // clamp then maps 3 to 5 and 900 to 600.
                int fristSek = (int)(frist ?? 10);
                return new KeyValuePair<string, int>(sitzung, Math.Max(5, Math.Min(600, fristSek)));
            }
        }

        /// <summary>
        /// Posts one Helix request per AboListe row, one after another, all tied to the given
        /// session. The same user id fills every role the row names, so "bm" sets both
        /// broadcaster_user_id and moderator_user_id.
        /// </summary>
        private async Task Abonnieren(string sitzung)
        {
            var konto = TwitchKonto.Konto;
            string uid = konto.BenutzerId;
            int angelegt = 0, grundGesamt = 0, grundOk = 0;
            var fehlend = new List<string>();
            // alle Abo-Einträge der Tabelle durchgehen
            foreach (string[] a in AboListe)
            {
                var condition = new Dictionary<string, object>();
                if (a[2].Contains("b")) condition["broadcaster_user_id"] = uid;
                if (a[2].Contains("m")) condition["moderator_user_id"] = uid;
                if (a[2].Contains("r")) condition["to_broadcaster_user_id"] = uid;
                var body = new Dictionary<string, object>
                {
                    { "type", a[0] }, { "version", a[1] },
                    { "condition", condition },
                    { "transport", new Dictionary<string, object>
                        { { "method", "websocket" }, { "session_id", sitzung } } }
                };
                var ant = await konto.Helix(HttpMethod.Post, "/eventsub/subscriptions", body);
                // Any other status puts the row into the local fehlend list with a reason, and the
                // row does not count as created.
                bool ok = ant.Key == 202 || ant.Key == 409;  // neu angelegt oder schon vorhanden
                // grundGesamt and grundOk count only the base events (column 4 = "1"). Premium
                // entries never decide Abonniert.
                if (a[3] == "1")
                {
                    grundGesamt++;
                    if (ok) grundOk++;
                }
                if (ok) angelegt++;
                else
                {
                    // Status 403 and 400 get translated reasons. Every other failing status is
                    // reported as "HTTP" plus its code.
                    string grund = ant.Key == 403 ? Sprache.T("nur für Affiliates/Partner oder Recht fehlt")
                                 : ant.Key == 400 ? Sprache.T("nicht möglich")
                                 : "HTTP " + ant.Key;
                    fehlend.Add(a[0] + ": " + grund);
                }
            }
            // The whole content is replaced under the lock, so Statustext never counts a
            // half-filled list.
            lock (Fehlend) { Fehlend.Clear(); Fehlend.AddRange(fehlend); }
            AngelegteAbos = angelegt;
            // True only when all six base rows answered 202 or 409. Premium rows affect Fehlend
            // and AngelegteAbos but never this flag.
            abonniert = grundOk == grundGesamt;
            if (fehlend.Count > 0)
                Protokoll.Schreibe("Twitch-Konto: " + fehlend.Count + " Abo(s) abgelehnt: " + string.Join("; ", fehlend));
        }

        /// <summary>
        /// The count comes from Fehlend, which holds both rejected and revoked subscriptions. A
        /// count of zero gives the shorter text without the number.
        /// </summary>
        private Satz Statustext()
        {
            int f;
            lock (Fehlend) f = Fehlend.Count;
            if (f <= 0)
                return new Satz("verbunden als {0}", TwitchKonto.Konto.Anzeigename);
            return new Satz("verbunden als {0} · {1} Ereignisart(en) nicht verfügbar",
                TwitchKonto.Konto.Anzeigename, f);
        }
    }
}

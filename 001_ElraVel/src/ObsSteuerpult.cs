/*
 * Serves the local control endpoint under /steuerung/ and turns HTTP requests into actions on the
 * shared static Steuerung in St. Bearbeiten checks, in order, that the service is ready, that Host
 * and Origin are local, and that the dock token matches. Only then does it either answer GET
 * status with a JSON snapshot built by Status, or pass a POST path of the form aktion/wert to
 * Ausfuehren. Bearbeiten blocks on the async Ausfuehren and maps argument errors to 400 and other
 * failures to 409. Json200 and Antwort write every reply with an explicit length.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace ElraVel
{
    // Steuerung von draußen über HTTP: das Bedienpult (unter /steuerung/), Stream Deck
    // und alles, was den GlowCast-Server ansprechen kann. Antwortet blockierend.
    public static class ObsSteuerpult
    {
        /// <summary>
        /// Shared controller, read once per request; while it or its Obs is null every request gets
        /// 503.
        /// </summary>
        public static Steuerung St;
        /// <summary>
        /// Request header that carries the dock token; TokenOk compares its value with
        /// st.Obs.DockToken.
        /// </summary>
        public const string TokenKopf = "X-GlowCast-Token";
        /// <summary>
        /// One Random for every request thread; TestAlert locks on it because System.Random is not
        /// thread-safe.
        /// </summary>
        private static readonly Random zufall = new Random();
        // die Varianten der Reihe nach – dieselbe Reihenfolge wie Einstellungen.Varianten
        public static readonly string[] VariantenNamen = {
            "Vaporis", "Kraith", "Molu", "Bitrax", "Errnox", "Hyalin", "Rastra", "Folio", "Komaru",
            "Noctu", "Grimwal", "Orbtel", "Morven", "Iridex", "Abyssal", "Apexor", "Tagrix", "Aurum", "Cyano",
            "Umbra", "Kosmara", "Ouka", "Kessl", "Verdant", "Blam", "Kuro", "Dunar", "Kryo", "Khepra",
            "Forma", "Calx", "Dustr", "Cirq", "Krakn", "Glamr", "Kathod", "Sylva", "Ferrum", "Oriko",
            "Fjordr", "Sodar", "Selenis", "Aqrel", "Horizn", "Suprell", "Mercur", "Pluva", "Atram", "Kaldex",
            "Drakon", "Voxl", "Globul", "Warp", "Uvion", "Stagix", "Lumen", "Systm", "Tripl", "Kassio",
            "Arcan", "Nishiki", "Samhn", "Frostr"
        };
        /// <summary>
        /// Pool of display names for test alerts; each name goes through Sprache.T before use.
        /// </summary>
        internal static readonly string[] TestNamen = { "NeonFuchs", "PixelPirat", "Mara", "LunaLive", "KaffeeKönig", "Zocker_42", "Sternchen" };

        // das Bedienpult an die Anfragen unter /steuerung/
        public static void Bearbeiten(HttpListenerRequest req, HttpListenerResponse res, int port)
        {
            // Local copy so that a reassignment of St in the middle of a request cannot swap the
            // controller between the checks and the action.
            Steuerung st = St;
            if (st == null || st.Obs == null) { Antwort(res, 503, Sprache.T("nicht bereit")); return; }
            // gegen Fremdseiten: nur die eigene Herkunft (eine fremde schickt eine andere Host-Kopfzeile)
            if (!HostOk(req, port) || !OriginOk(req, port)) { Antwort(res, 403, Sprache.T("Fremde Herkunft nicht erlaubt")); return; }
            // siehe ObsDienst.DockToken – das Pult kennt den Schlüssel aus der Dock-Adresse
            if (!TokenOk(req.Headers[TokenKopf], st.Obs.DockToken)) { Antwort(res, 401, Sprache.T("Dock-Schlüssel fehlt oder falsch – Dock-Adresse im GlowCast-Reiter „OBS“ neu kopieren")); return; }
            // Precondition: the path starts with /steuerung/. Surrounding slashes are trimmed, so
            // "/steuerung/timer/plus-5/" becomes "timer/plus-5".
            string weg = req.Url.AbsolutePath.Substring("/steuerung/".Length).Trim('/');
            if (weg == "status")
            {
                // status is the only read-only route and the only one that accepts GET.
                if (req.HttpMethod != "GET") { Antwort(res, 405, Sprache.T("Nur GET")); return; }
                Json200(res, Status(st));
                return;
            }
            // Every other route changes state and must be POST.
            if (req.HttpMethod != "POST") { Antwort(res, 405, Sprache.T("Nur POST")); return; }
            // Limits only the declared body length. An undeclared length is reported as -1 and
            // passes, and the body is never read here.
            if (req.ContentLength64 > 4096) { Antwort(res, 413, Sprache.T("Zu groß")); return; }
            // The first segment is the action and the second is its value; later segments are
            // ignored. "alerts/pause" gives aktion "alerts" and wert "pause", while "hype" gives
            // wert null.
            string[] teile = weg.Split('/');
            string meldung;
            // Exceptions inside the async method, including ones raised before its first await,
            // end up in the task, so .Result rethrows them wrapped in an AggregateException. An
            // inner ArgumentException (unknown input) becomes 400, and anything else, such as the
            // InvalidOperationException for "no alert to repeat", becomes 409 with the inner
            // message.
            try { meldung = Ausfuehren(st, teile[0], teile.Length > 1 ? teile[1] : null).Result; }
            catch (AggregateException ex) { Antwort(res, ex.InnerException is ArgumentException ? 400 : 409, ex.InnerException.Message); return; }
            catch (ArgumentException ex) { Antwort(res, 400, ex.Message); return; }
            // Success body is {"ok":true,"meldung":...}; a null message is sent as "".
            Json200(res, new Dictionary<string, object> { { "ok", true }, { "meldung", meldung ?? "" } });
        }

        internal static bool HostOk(HttpListenerRequest req, int port)
        {
            string h = (req.Headers["Host"] ?? "").ToLowerInvariant(), e = ":" + port.ToString(CultureInfo.InvariantCulture);
            return h == "localhost" + e || h == "127.0.0.1" + e;
        }

        private static bool OriginOk(HttpListenerRequest req, int port)
        {
            string o = req.Headers["Origin"];
            if (string.IsNullOrEmpty(o)) return true;
            string e = ":" + port.ToString(CultureInfo.InvariantCulture);
            return o == "http://localhost" + e || o == "http://127.0.0.1" + e;
        }

        // Vergleich ohne Zeitunterschiede
        public static bool TokenOk(string kopf, string soll)
        {
            // An empty expected token never matches, so a dock without a key refuses every
            // request.
            if (string.IsNullOrEmpty(kopf) || string.IsNullOrEmpty(soll)) return false;
            // Starting from the length difference makes inputs of different lengths fail even when
            // one is a prefix of the other.
            int unterschied = kopf.Length ^ soll.Length;
            // Runs over the longer length with zero padding and without an early exit, so the time
            // depends only on the lengths, not on where the first mismatch is. For example, "abc"
            // against "abd" gives 0|0|0|('c'^'d') = 7, so the result is false.
            for (int i = 0; i < Math.Max(kopf.Length, soll.Length); i++)
                unterschied |= (i < kopf.Length ? (int)kopf[i] : 0) ^ (i < soll.Length ? (int)soll[i] : 0);
            return unterschied == 0;
        }

        // Zustand für das Bedienpult
        private static Dictionary<string, object> Status(Steuerung st)
        {
            // Builds a plain dictionary tree that Json200 serialises. It reads from OBS, the
            // current settings and several static modules at one moment, without locking them
            // together.
            ObsDienst obs = st.Obs;
            Einstellungen e = st.Aktuell;
            // die Szenennamen mitliefern
            var szenen = new Dictionary<string, object>();
            // Maps each planned scene id to the name the OBS service uses for it, so the dock can
            // label its buttons.
            foreach (ObsSzene s in ObsPlan.Szenen) szenen[s.Id] = obs.SzenenName(s);
            // Durations are truncated to whole seconds. eingerichtet is true only when every
            // planned scene is set up. The varianten list pairs Einstellungen.Varianten[i] with
            // VariantenNamen[i] by index, which requires at least as many names as variants. The
            // session start is null before a session exists, and alerts.letzte holds at most the
            // five entries Verlauf yields first.
            return new Dictionary<string, object> {
                { "obs", new Dictionary<string, object> {
                    { "aktiv", obs.Einst.aktiv }, { "verbunden", obs.Verbunden },
                    { "status", obs.Vorschau ? Sprache.T("verbunden") : obs.Verbindung.StatusText },
                    { "szene", obs.ProgrammSzene }, { "vorschau", obs.VorschauSzene },
                    { "studioModus", obs.StudioModus }, { "live", obs.Live }, { "aufnahme", obs.Aufnahme },
                    { "streamSek", (long)obs.StreamDauer.TotalSeconds }, { "aufnahmeSek", (long)obs.AufnahmeDauer.TotalSeconds },
                    { "eingerichtet", ObsPlan.Szenen.All(obs.SzeneEingerichtet) }
                } },
                { "szenen", szenen },
                { "variante", e.variante }, { "sprache", Sprache.Norm(e.sprache) },
                { "varianten", Einstellungen.Varianten.Select((v, i) => new Dictionary<string, object> {
                    { "id", v }, { "name", Sprache.T(VariantenNamen[i]) } }).ToList() },
                { "countdownZiel", e.countdownZiel },
                { "sitzung", new Dictionary<string, object> {
                    { "start", Zentrale.Sitzung.Start == null ? null : Json.Zeit(Zentrale.Sitzung.Start.Value) },
                    { "highlights", Zentrale.Sitzung.Anzahl } } },
                { "hype", Zentrale.Hype.Wert },
                { "alerts", new Dictionary<string, object> {
                    { "pausiert", AlertSteuerung.VonHand }, { "gehalten", AlertSteuerung.Gehalten },
                    { "letzte", AlertSteuerung.Verlauf().Take(5).Select(a => new Dictionary<string, object> {
                        { "name", Json.Str(a, "name") }, { "art", Json.Str(a, "art") } }).ToList() } } },
                { "timer", Subathon.Objekt() },
                { "letzterRaider", Shoutout.LetzterRaider },
                { "stimmung", e.stimmung.effekt },
                { "effekte", StimmungEinst.Effekte },
                { "alertArten", Ereignis.AlertArten },
                { "wache", StreamWache.Objekt() },
                { "impuls", new Dictionary<string, object> {
                    { "text", Impulse.Aktuell(Impulse.SzeneAus(obs.ProgrammSzene)) },
                    { "stillSek", Impulse.ChatStillSek }, { "stillAb", Impulse.StillAbSek } } },
                { "ghost", new Dictionary<string, object> { { "aktiv", e.ghost.aktiv }, { "ruhig", GhostHud.Ruhig } } },
                { "community", new Dictionary<string, object> {
                    { "designwahl", DesignWahl.Laeuft },
                    { "tauziehen", Tauziehen.Objekt() },
                    { "level", StreamLevel.Objekt() },
                    { "momente", Momente.DieseSitzung.Count },
                    { "bingo", EventBingo.Laeuft },
                    { "boss", ChatBoss.Laeuft },
                    { "pixelStopp", PixelWand.Gestoppt },
                    { "kapsel", new Dictionary<string, object> {
                        { "aktiv", e.zeitkapsel.aktiv }, { "anzahl", Zeitkapsel.Anzahl }, { "offen", Zeitkapsel.Offen } } } } },
                { "jetzt", Json.Zeit(DateTimeOffset.Now) }
            };
        }

        // eine Aktion ausführen – die Meldung ist Text für den Hinweis im Bedienpult
        public static async Task<string> Ausfuehren(Steuerung st, string aktion, string wert)
        {
            // Each case either returns a message for the dock or throws. ArgumentException means
            // bad input (400); InvalidOperationException means a valid request that cannot run in
            // the current state (409).
            switch (aktion)
            {
                case "szene":
                {
                    // The scene id is checked against the plan before anything is sent to OBS; a
                    // null value is looked up as "" and rejected.
                    if (ObsPlan.SzeneMitId(wert ?? "") == null) throw new ArgumentException(Sprache.T("Unbekannte Szene"));
                    return await st.Obs.SzeneWechseln(wert, false);
                }
                case "neu-laden":
                    // When connected, the overlays are reloaded through OBS and counted. Otherwise
                    // a reload message is broadcast to every overlay connected to Zentrale.
                    if (st.Obs.Verbunden) { int n = await st.Obs.AlleNeuLaden(); return Sprache.T("{0} Overlays in OBS neu geladen", n); }
                    Zentrale.Senden("szene", new Dictionary<string, object> { { "aktion", "neu-laden" } });
                    return Sprache.T("Neu laden an alle Overlays gesendet");
                case "alert":
                    // Only kinds listed in Ereignis.AlertArten are accepted, so TestAlert never
                    // sees an unknown kind from this path.
                    if (wert == null || !Ereignis.AlertArten.Contains(wert)) throw new ArgumentException(Sprache.T("Unbekannte Alert-Art"));
                    TestAlert(wert);
                    return Sprache.T("Test-Alert: {0}", wert);
                case "chat-leeren":
                    Zentrale.Senden("chat-loeschen", new Dictionary<string, object>());
                    return Sprache.T("Chat geleert");
                case "hype":
                    // Every trigger adds a fixed push of 25 to the hype value.
                    Zentrale.Hype.Stoss(25);
                    return Sprache.T("Hype-Stoß");
                case "variante":
                {
                    string v = wert;
                    // "naechste" cycles through the variants. From the last index, (i+1) % Length
                    // wraps to 0, and if the current variant is not in the list, IndexOf gives -1,
                    // so the result is also index 0.
                    if (v == "naechste") { int i = Array.IndexOf(Einstellungen.Varianten, st.Aktuell.variante); v = Einstellungen.Varianten[(i + 1) % Einstellungen.Varianten.Length]; }
                    if (v == null || Array.IndexOf(Einstellungen.Varianten, v) < 0) throw new ArgumentException(Sprache.T("Unbekanntes Design"));
                    st.Aendern(x => x.variante = v);
                    // The display name is found through the same index as in Status, so both
                    // arrays must stay in the same order.
                    return Sprache.T("Design: {0}", Sprache.T(VariantenNamen[Array.IndexOf(Einstellungen.Varianten, v)]));
                }
                case "countdown":
                {
                    // Minutes must be an invariant integer from 1 to 120; a missing value is
                    // parsed as "" and rejected.
                    int min; if (!int.TryParse(wert ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture, out min) || min < 1 || min > 120) throw new ArgumentException(Sprache.T("Minuten 1–120"));
                    DateTimeOffset ziel, alt; var jetzt = DateTimeOffset.Now;
                    // A countdown that is still running is extended rather than restarted. With
                    // the target at 20:10, now at 20:00 and min 5, the new target is 20:15; with
                    // an expired or unparsable target it is now plus 5 minutes.
                    if (!DateTimeOffset.TryParse(st.Aktuell.countdownZiel, CultureInfo.InvariantCulture, DateTimeStyles.None, out alt) || alt <= jetzt) ziel = jetzt.AddMinutes(min);
                    else ziel = alt.AddMinutes(min);
                    // Rebuilds the target without the sub-second part and with the local UTC
                    // offset that applies on that date, so a target across a daylight-saving
                    // change gets the correct offset.
                    ziel = new DateTimeOffset(ziel.Year, ziel.Month, ziel.Day, ziel.Hour, ziel.Minute, ziel.Second, TimeZoneInfo.Local.GetUtcOffset(ziel.DateTime));
                    st.Aendern(x => x.countdownZiel = Json.Zeit(ziel));
                    // The new target is stored first, and only then are the overlays told to
                    // reload the countdown, so they read the new value.
                    Zentrale.Senden("szene", new Dictionary<string, object> { { "aktion", "countdown-neu" } });
                    return Sprache.T("Countdown bis {0}", ziel.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture));
                }
                case "sitzung":
                    Zentrale.Sitzung.Neu();
                    return Sprache.T("Neue Sitzung gestartet");
                case "alerts":
                {
                    switch (wert)
                    {
                        case "wiederholen":
                        {
                            // A null name means there is nothing to repeat, which surfaces as 409.
                            string name = AlertSteuerung.Wiederholen(0);
                            if (name == null) throw new InvalidOperationException(Sprache.T("Noch kein Alert zum Wiederholen"));
                            return Sprache.T("Alert wiederholt: {0}", name);
                        }
                        case "ueberspringen":
                            AlertSteuerung.Ueberspringen();
                            return Sprache.T("Alert übersprungen");
                        case "pause":
                            AlertSteuerung.PauseSetzen(true);
                            return Sprache.T("Alerts pausiert");
                        case "weiter":
                            AlertSteuerung.PauseSetzen(false);
                            return Sprache.T("Alerts laufen wieder");
                        case "umschalten":
                            // The pause is toggled, and the message reads the flag back after the
                            // change.
                            AlertSteuerung.PauseSetzen(!AlertSteuerung.VonHand);
                            return AlertSteuerung.VonHand ? Sprache.T("Alerts pausiert") : Sprache.T("Alerts laufen wieder");
                        case "leeren":
                            AlertSteuerung.Leeren();
                            return Sprache.T("Alert-Warteschlange geleert");
                        default:
                            throw new ArgumentException(Sprache.T("Unbekannte Aktion"));
                    }
                }
                case "timer":
                {
                    string w = wert ?? "";
                    // The value has the form befehl-minuten: "plus-5" gives bi 4, minuten 5 and
                    // befehl "plus". Without a dash minuten stays 0. Because the test is bi > 0, a
                    // leading dash is not split, so "-5" is taken whole as the command and
                    // rejected.
                    int minuten = 0, bi = w.IndexOf('-');
                    if (bi > 0 && (!int.TryParse(w.Substring(bi + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out minuten) || minuten < 1 || minuten > 24 * 60))
                        throw new ArgumentException(Sprache.T("Minuten 1–1440"));
                    string befehl = bi > 0 ? w.Substring(0, bi) : w;
                    switch (befehl)
                    {
                        // An explicit minute count wins; "start" alone uses the configured
                        // subathon start minutes.
                        case "start": Subathon.Starten(minuten > 0 ? minuten : st.Aktuell.subathon.startMinuten); return Sprache.T("Timer gestartet");
                        case "pause": Subathon.Pausieren(); return Sprache.T("Timer pausiert");
                        case "weiter": Subathon.Fortsetzen(); return Sprache.T("Timer läuft weiter");
                        case "umschalten":
                            Subathon.Umschalten();
                            return Subathon.Pausiert ? Sprache.T("Timer pausiert") : Sprache.T("Timer läuft");
                        case "beenden": Subathon.Beenden(); return Sprache.T("Timer beendet");
                        case "plus":
                        case "minus":
                            // Adding or removing time is refused while no timer runs, which gives
                            // 409.
                            if (!Subathon.Laeuft) throw new InvalidOperationException(Sprache.T("Der Timer läuft nicht"));
                            // Converts minutes to seconds, at least one minute: a bare "plus" adds
                            // 60 s and "minus-10" removes 600 s. The change is recorded as a
                            // manual one by the streamer.
                            Subathon.Plus((befehl == "plus" ? 60 : -60) * Math.Max(1, minuten), Sprache.T("Streamer"), "hand");
                            return befehl == "plus" ? Sprache.T("+{0} Min.", Math.Max(1, minuten)) : Sprache.T("−{0} Min.", Math.Max(1, minuten));
                        default: throw new ArgumentException(Sprache.T("Unbekannte Aktion"));
                    }
                }
                case "shoutout":
                {
                    // "letzter" uses the last raider of the session. Both a missing raider and a
                    // missing value leave kanal null and are reported as "no raid yet" (409).
                    string kanal = wert == "letzter" ? Shoutout.LetzterRaider : wert;
                    if (kanal == null) throw new InvalidOperationException(Sprache.T("Noch kein Raid in dieser Sitzung"));
                    return await Shoutout.Ausloesen(kanal, "dock");
                }
                case "designwahl":
                {
                    // The vote runs over the configured variants and duration. "ende" closes it
                    // with a result and "abbrechen" closes it without one.
                    if (wert == "start") return DesignWahl.Starten(st.Aktuell.designWahl.varianten, st.Aktuell.designWahl.sek);
                    if (wert == "ende") return DesignWahl.Beenden(true);
                    if (wert == "abbrechen") return DesignWahl.Beenden(false);
                    throw new ArgumentException(Sprache.T("Unbekannte Aktion"));
                }
                case "moment":
                    // The moment is tagged "streamdeck" only for that exact value; everything else
                    // counts as coming from the dock.
                    return await Momente.Merken(wert == "streamdeck" ? "streamdeck" : "dock", null);
                case "quest":
                {
                    // Expects exactly "plus-N" or "minus-N", so "minus-3" calls Quests.Eigene(3,
                    // -1). More dashes, such as "minus--1", give three parts and are rejected, and
                    // Eigene returning false also gives 400.
                    string[] q = (wert ?? "").Split('-');
                    int nr; if (q.Length != 2 || (q[0] != "plus" && q[0] != "minus") || !int.TryParse(q[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out nr) || !Quests.Eigene(nr, q[0] == "plus" ? 1 : -1))
                        throw new ArgumentException(Sprache.T("Keine eigene Mission mit dieser Nummer"));
                    return q[0] == "plus" ? Sprache.T("Mission {0}: +1", nr) : Sprache.T("Mission {0}: −1", nr);
                }
                case "tauziehen":
                {
                    if (wert == "start") return Tauziehen.Starten();
                    if (wert == "ende") return Tauziehen.Beenden();
                    throw new ArgumentException(Sprache.T("Unbekannte Aktion"));
                }
                case "bingo":
                {
                    if (wert == "start") return EventBingo.Starten();
                    if (wert == "ende") return EventBingo.Beenden();
                    // "feld-7" toggles bingo field 7; any other suffix that does not parse falls
                    // through to the error.
                    int f; if (wert != null && wert.StartsWith("feld-", StringComparison.Ordinal) && int.TryParse(wert.Substring(5), NumberStyles.Integer, CultureInfo.InvariantCulture, out f))
                        return EventBingo.Umschalten(f);
                    throw new ArgumentException(Sprache.T("Unbekannte Aktion"));
                }
                case "boss":
                {
                    if (wert == "start") return ChatBoss.Starten();
                    // Ending by hand passes the reason "abbruch" to the boss fight.
                    if (wert == "ende") return ChatBoss.Beenden("abbruch");
                    throw new ArgumentException(Sprache.T("Unbekannte Aktion"));
                }
                case "pixel":
                {
                    if (wert == "stopp" || wert == "weiter")
                    {
                        // Stoppen(true) halts the pixel wall and Stoppen(false) resumes it.
                        PixelWand.Stoppen(wert == "stopp");
                        return wert == "stopp" ? Sprache.T("Pixel-Wand angehalten") : Sprache.T("Pixel-Wand läuft");
                    }
                    throw new ArgumentException(Sprache.T("Unbekannte Aktion"));
                }
                case "kapsel":
                {
                    if (wert == "oeffnen")
                    {
                        return Zeitkapsel.Oeffnen();
                    }
                    throw new ArgumentException(Sprache.T("Unbekannte Aktion"));
                }
                case "ghost":
                {
                    bool an;
                    // "umschalten" reads the saved setting, so two quick toggles from separate
                    // requests can both see the same old value.
                    if (wert == "an") an = true;
                    else if (wert == "aus") an = false;
                    else if (wert == "umschalten") an = !st.Aktuell.ghost.aktiv;
                    else throw new ArgumentException(Sprache.T("Unbekannte Aktion"));
                    st.Aendern(x => x.ghost.aktiv = an);
                    return an ? Sprache.T("GhostHUD an") : Sprache.T("GhostHUD aus");
                }
                case "impuls":
                {
                    // The Obs null check keeps this action usable even though Bearbeiten already
                    // requires Obs; a null scene is passed on to SzeneAus.
                    Impulse.Weiter(Impulse.SzeneAus(st.Obs != null ? st.Obs.ProgrammSzene : null));
                    return Sprache.T("Neuer Impuls");
                }
                case "wache":
                {
                    // quittiert wird mit „ok-…“
                    if (wert == null || !wert.StartsWith("ok-", StringComparison.Ordinal) || !StreamWache.Quittieren(wert.Substring(3)))
                        throw new ArgumentException(Sprache.T("Keine solche Warnung"));
                    // Only reached when Quittieren found and acknowledged the warning id that
                    // follows "ok-".
                    return Sprache.T("Warnung ausgeblendet");
                }
                case "stimmung":
                {
                    // Only effects listed in StimmungEinst.Effekte are stored, the same list that
                    // Status sends to the dock.
                    if (wert == null || Array.IndexOf(StimmungEinst.Effekte, wert) < 0) throw new ArgumentException(Sprache.T("Unbekannter Effekt"));
                    st.Aendern(x => x.stimmung.effekt = wert);
                    return Sprache.T("Stimmung: {0}", wert);
                }
                default:
                    throw new ArgumentException(Sprache.T("Unbekannte Aktion"));
            }
        }

        // einen Test-Alert abfeuern
        public static void TestAlert(string art)
        {
            // Picks a random name under the lock, then translates it.
            string name; lock (zufall) name = Sprache.T(TestNamen[zufall.Next(TestNamen.Length)]);
            // Every kind starts with the Twitch source and no amount, months, text or currency;
            // each case sets sample values. A kind not in the switch, such as "sub" if it exists,
            // is sent with only a name and the Twitch source.
            double? betrag = null; int? monate = null; string text = null, waehrung = null, quelle = "twitch";
            switch (art)
            {
                case "resub": monate = 12; text = Sprache.T("Ein Jahr dabei!"); break;
                case "geschenk": betrag = 5; break;
                case "raid": betrag = 42; break;
                case "bits": betrag = 500; text = Sprache.T("Cheer500 Weiter so!"); break;
                case "superchat": betrag = 10; text = Sprache.T("Grüße aus Hamburg"); waehrung = "EUR"; quelle = "youtube"; break;
                case "mitglied": monate = 3; quelle = "youtube"; break;
                case "spende": betrag = 5; text = Sprache.T("Für den Kaffee ☕"); waehrung = "EUR"; quelle = "test"; break;
                case "geschenk-tiktok": betrag = 5; text = "Rose"; quelle = "tiktok"; break;
                case "kanalpunkte": betrag = 500; text = Sprache.T("Hydrieren!"); break;
                case "like": betrag = 1000; quelle = "tiktok"; break;
                case "teilen": quelle = "tiktok"; break;
                case "test": text = Sprache.T("Das ist ein Test-Alert"); quelle = "test"; break;
            }
            var ev = Ereignis.Alert(art, quelle, name, betrag, monate, text, waehrung);
            // Flags the event as a test on the dictionary returned by Ereignis.Alert before it is
            // broadcast.
            ev["test"] = true;
            Zentrale.Senden("alert", ev);
        }

        // Antworten
        private static void Json200(HttpListenerResponse res, object o)
        {
            // The body is encoded first so that ContentLength64 is known before writing, as
            // HttpListener needs the length set before the output stream is used.
            byte[] b = Encoding.UTF8.GetBytes(Json.Text(o));
            res.StatusCode = 200; res.ContentType = "application/json; charset=utf-8"; res.ContentLength64 = b.Length;
            res.OutputStream.Write(b, 0, b.Length);
        }

        private static void Antwort(HttpListenerResponse res, int code, string text)
        {
            // Error and status texts go out as UTF-8 plain text, using the same explicit-length
            // pattern as Json200.
            byte[] b = Encoding.UTF8.GetBytes(text);
            res.StatusCode = code; res.ContentType = "text/plain; charset=utf-8"; res.ContentLength64 = b.Length;
            res.OutputStream.Write(b, 0, b.Length);
        }
    }
}

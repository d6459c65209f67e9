/*
 * Shows a shoutout card for a Twitch channel, triggered by a raid, by a !so or !shoutout chat
 * command from a moderator or the broadcaster, or directly with the source studio. All paths
 * normalise their input through LoginAus and end in Ausloesen, which throttles repeats per login,
 * fills the card from Helix and sends it through Zentrale.Senden. Raid and Chat start Ausloesen
 * without awaiting it and hand the task to Beobachten, which logs failures. The zuletzt dictionary
 * also serves as the lock for the last raider.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace ElraVel
{
    // Der Shoutout: der Raider bekommt eine Karte mit Profilbild, Spiel und
    // Titel aus der Helix-API.
    //
    // Die Karte wird immer angezeigt. Den offiziellen Twitch-Shoutout gibt es
    // zusaetzlich, wenn er eingeschaltet und der Scope moderator:manage:shoutouts
    // erteilt ist.
    //
    // Derselbe Name laeuft hoechstens alle 30 Sekunden, ausser aus dem Studio.

    public static class Shoutout
    {
        public static Func<Einstellungen> Einst;
        /// <summary>
        /// Read under the same lock that Raid uses when writing it.
        /// </summary>
        public static string LetzterRaider { get { lock (zuletzt) return letzterRaider; } }
        static string letzterRaider;

        public const string OffiziellScope = "moderator:manage:shoutouts";
        private static readonly Regex LoginMuster = new Regex("^[a-z0-9_]{2,25}$");
        /// <summary>
        /// The last accepted shoutout time per login, in UTC, used for the 30-second repeat guard.
        /// </summary>
        private static readonly Dictionary<string, DateTime> zuletzt = new Dictionary<string, DateTime>();

        // Ein Login aus einem Link, einer Kanaladresse oder reinem Text bauen.
        public static string LoginAus(string s)
        {
            if (s == null) return null;
            s = s.Trim().TrimStart('@');
            int t = s.LastIndexOf("twitch.tv/", StringComparison.OrdinalIgnoreCase);
            if (t >= 0) s = s.Substring(t + "twitch.tv/".Length);
            // Only the first segment before a slash, question mark or space is kept; anything
            // other than 2 to 25 lowercase letters, digits or underscores yields null.
            s = s.Split('/', '?', ' ')[0].ToLowerInvariant();
            return LoginMuster.IsMatch(s) ? s : null;
        }

        // Der Shoutout wartet, bis der Raid-Alert vorbei ist.

        public static void Raid(Dictionary<string, object> alert)
        {
            if (!Lizenz.Premium || Einst == null) return;
            if (Json.Hole(alert, "test") as bool? == true || Json.Hole(alert, "wiederholung") as bool? == true) return;
            if (Json.Str(alert, "plattform") != "twitch") return;

            Einstellungen e = Einst();
            // The login field is preferred; the name is only a fallback and must itself form a
            // valid login.
            string login = LoginAus(Json.Str(alert, "login") ?? Json.Str(alert, "name"));
            if (login == null) return;

            // The last raider is recorded before the shoutout checks, so it is kept even when the
            // shoutout is off or the raid is too small.
            lock (zuletzt) letzterRaider = login;
            if (!e.shoutout.aktiv || (Json.Zahl(Json.Hole(alert, "menge")) ?? 0) < e.shoutout.mindestRaider) return;

            // Waits out the raid alert plus one second, for example 6000 ms for a 5 s alert;
            // RaidWillkommen adds the shoutout duration on top of the same base.
            int warte = (e.alerts.dauerSek + 1) * 1000;
            Task.Delay(warte).ContinueWith(t =>
                Beobachten(Ausloesen(login, "raid")));
        }

        public static void Chat(Dictionary<string, object> chat)
        {
            if (!Lizenz.Premium || Einst == null || !Einst().shoutout.befehl) return;
            if (Json.Str(chat, "plattform") != "twitch") return;

            var abz = Json.Hole(chat, "abzeichen") as IEnumerable;
            // A missing badge list rejects the message as well.
            if (abz == null || !abz.OfType<string>().Any(b => b == "moderator" || b == "broadcaster")) return;

            string text = (Json.Str(chat, "text") ?? "").Trim();
            // The trailing space is required, so a bare !so without a name does nothing.
            if (!text.StartsWith("!so ", StringComparison.OrdinalIgnoreCase)
             && !text.StartsWith("!shoutout ", StringComparison.OrdinalIgnoreCase)) return;

            // Everything after the first space is the target: "!so @abc" gives "@abc" and then
            // "abc".
            string login = LoginAus(text.Substring(text.IndexOf(' ') + 1));
            if (login != null) Beobachten(Ausloesen(login, "chat"));
        }

        public static async Task<string> Ausloesen(string eingabe, string quelle)
        {
            string login = LoginAus(eingabe);
            // Because Ausloesen is async, this exception faults the returned task instead of
            // escaping synchronously.
            if (login == null) throw new ArgumentException(Sprache.T("Kein gültiger Twitch-Name"));

            lock (zuletzt)
            {
                DateTime alt;
                // Studio requests skip the 30-second check but still record their time, so a raid
                // or chat shoutout for the same login right after is held back.
                if (quelle != "studio" && zuletzt.TryGetValue(login, out alt) && (DateTime.UtcNow - alt).TotalSeconds < 30)
                    return Sprache.T("Shoutout für {0} lief gerade", login);
                zuletzt[login] = DateTime.UtcNow;
            }

            Einstellungen e = Einst != null ? Einst() : new Einstellungen();
            // The card starts with the login as its name and with no picture, game or title, and
            // keeps those values when Twitch is unavailable or a lookup fails.
            var alert = new Dictionary<string, object>
            {
                { "name",   login },
                { "login",  login },
                { "bild",   null }, { "spiel", null }, { "titel", null },
                { "dauer",  e.shoutout.dauerSek }
            };

            TwitchKonto k = TwitchKonto.Konto;
            if (TwitchKonto.Verfuegbar && k.Angemeldet)
            {
                try
                {
                    var antwort = await k.Helix(HttpMethod.Get, "/users?login=" + login);
                    var daten = Json.Hole(antwort.Value, "data") as IEnumerable;
                    var nutzer = daten == null ? null : daten.OfType<Dictionary<string, object>>().FirstOrDefault();

                    // An unknown channel is an error for chat and studio, but a raid still shows
                    // the card with the plain login.
                    if (antwort.Key == 200 && nutzer == null && quelle != "raid")
                        throw new ArgumentException(Sprache.T("Den Twitch-Kanal {0} gibt es nicht", login));
                    if (nutzer != null)
                    {
                        string id = Json.Str(nutzer, "id");
                        alert["name"] = Ereignis.Saeubern(Json.Str(nutzer, "display_name") ?? login, 40);
                        string bild = Json.Str(nutzer, "profile_image_url");
                        // The picture URL is passed on only when BildOk accepts it.
                        alert["bild"] = BildOk(bild) ? bild : null;

                        var kanal = await k.Helix(HttpMethod.Get, "/channels?broadcaster_id=" + Uri.EscapeDataString(id ?? ""));
                        var kd = Json.Hole(kanal.Value, "data") as IEnumerable ?? new object[0];
                        var zeile = kd.OfType<Dictionary<string, object>>().FirstOrDefault();
                        if (zeile != null)
                        {
                            string spiel = Ereignis.Saeubern(Json.Str(zeile, "game_name") ?? "", 60);
                            string titel = Ereignis.Saeubern(Json.Str(zeile, "title") ?? "", 140);
                            alert["spiel"] = spiel.Length > 0 ? spiel : (object)null;
                            alert["titel"] = titel.Length > 0 ? titel : (object)null;
                        }

                        // The official shoutout is skipped for the own channel, when the id is
                        // missing, or when the scope was not granted.
                        if (e.shoutout.offiziell && k.ErteilteScopes.Contains(OffiziellScope) && id != null && id != k.BenutzerId)
                        {
                            string meine = k.BenutzerId;
                            var r = await k.Helix(HttpMethod.Post,
                                "/chat/shoutouts?from_broadcaster_id=" + meine + "&to_broadcaster_id=" + Uri.EscapeDataString(id) + "&moderator_id=" + meine);
                            // Any status other than 204 is only logged, and the card is still
                            // sent.
                            if (r.Key != 204)
                                Protokoll.Schreibe("Twitch-Shoutout für " + login + ": HTTP " + r.Key
                                    + " (Twitch erlaubt höchstens einen Shoutout alle 2 Minuten)");
                        }
                    }
                }
                catch (ArgumentException) { throw; }
                catch (Exception ex)
                {
                    // Other errors are logged, and the card goes out with whatever was filled so
                    // far; ArgumentException is rethrown just above so the caller sees it.
                    Protokoll.Schreibe("Shoutout " + login + ": " + Anbindung.Kurz(ex));
                }
            }

            Zentrale.Senden("shoutout", alert);
            // The confirmation uses the display name when the lookup supplied one.
            return Sprache.T("Shoutout für {0}", Json.Str(alert, "name"));
        }

        public static bool BildOk(string url)
        {
            Uri u;
            // Only absolute https URLs on exactly that host pass; null or relative URLs fail.
            return url != null && Uri.TryCreate(url, UriKind.Absolute, out u)
                && u.Scheme == "https" && u.Host.Equals("static-cdn.jtvnw.net", StringComparison.OrdinalIgnoreCase);
        }

        static void Beobachten(Task<string> t)
        {
            // Runs only for faulted tasks and logs the first inner exception, such as the
            // invalid-name or unknown-channel message from Ausloesen.
            t.ContinueWith(x =>
            {
                if (x.Exception != null) Protokoll.Schreibe("Shoutout: " + x.Exception.InnerException.Message);
            }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}

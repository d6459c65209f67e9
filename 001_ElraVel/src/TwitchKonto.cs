/*
 * Signs in to Twitch with the OAuth device flow and keeps the account's tokens, user data and
 * granted scopes in one shared instance. AnmeldungStarten asks Twitch for a device and user code;
 * AnmeldungAbwarten then polls the token endpoint until the user confirms, loads the user with
 * NutzerHolen, saves and raises Geaendert. Later calls go through Helix, which gets a token from
 * Token, which refreshes it behind a semaphore when it is within two minutes of expiry. All token
 * and user fields are read and written under one lock, and Speichern and Laden keep them in a JSON
 * file with both tokens passed through ObsSpeicher.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ElraVel
{
    /// <summary>
    /// Twitch-Anmeldung für Ereignisse über die Device-Anmeldung: Der Benutzer bestätigt
    /// einen Code im Browser, danach werden Tokens gehalten, erneuert und gespeichert.
    /// </summary>
    public class TwitchKonto
    {
        /// <summary>Kennung der Anwendung auf dev.twitch.tv.
        /// Ist sie leer, ist keine Anmeldung möglich.</summary>
        public const string ClientId = "IVIER_BITTE_EIGENE_CLIENT_ID_EINTRAGEN";

        /// <summary>
        /// These scopes are sent when the device code is requested and when polling, and
        /// FehlendeScopes compares the granted list against them.
        /// </summary>
        public static readonly string[] Scopes = new[] {
            "moderator:read:followers","channel:read:subscriptions","bits:read",
            "channel:read:redemptions","channel:read:hype_train","channel:read:polls",
            "channel:read:predictions","channel:read:ads","moderator:manage:shoutouts",
            "channel:manage:broadcast" };

        /// <summary>
        /// Every request URL is built by appending a path to one of these two base addresses.
        /// </summary>
        public static string IdAdresse = "https://id.twitch.tv";
        public static string HelixAdresse = "https://api.twitch.tv/helix";
        /// <summary>
        /// Every request sends this value and Verfuegbar checks it; it starts out as ClientId.
        /// </summary>
        public static string Client = ClientId;

        public static readonly TwitchKonto Konto = new TwitchKonto();
        /// <summary>
        /// One HttpClient is shared by all requests of every instance.
        /// </summary>
        private static readonly HttpClient http = Netz.Client();

        /// <summary>
        /// Guards all token, user and scope fields; it is held only for short reads and writes,
        /// never across an await.
        /// </summary>
        private readonly object sperre = new object();
        /// <summary>
        /// Lets only one refresh run at a time, so a second caller waits and then rechecks the
        /// token the first one stored.
        /// </summary>
        private readonly SemaphoreSlim erneuern = new SemaphoreSlim(1, 1);

        private string benutzerId, login, anzeigename, access, refresh;
        private List<string> scopes = new List<string>();
        /// <summary>
        /// ablaufUtc is the access token's expiry; geprueftUtc is the last validation or token
        /// receipt and sets the hourly limit in Pruefen.
        /// </summary>
        private DateTime ablaufUtc, geprueftUtc;

        /// <summary>Ob eine Anmeldung überhaupt machbar ist.</summary>
        public static bool Verfuegbar { get { return !string.IsNullOrEmpty(Client); } }

        public event Action Geaendert;

        /// <summary>
        /// Counts as signed in with a refresh token and a user id, even if the access token is
        /// missing or expired.
        /// </summary>
        public bool Angemeldet { get { lock (sperre) return !string.IsNullOrEmpty(refresh) && !string.IsNullOrEmpty(benutzerId); } }
        public string BenutzerId { get { lock (sperre) return benutzerId; } }
        public string Login { get { lock (sperre) return login; } }
        public string Anzeigename { get { lock (sperre) return anzeigename; } }
        /// <summary>
        /// Returns a copy, so callers cannot change the stored list.
        /// </summary>
        public List<string> ErteilteScopes { get { lock (sperre) return new List<string>(scopes); } }
        /// <summary>Rechte aus <see cref="Scopes"/>, die Twitch nicht erteilt hat.</summary>
        public List<string> FehlendeScopes { get { lock (sperre) return Scopes.Where(s => !scopes.Contains(s)).ToList(); } }

        private static string Datei { get { return Path.Combine(Speicher.Ordner, "twitch.json"); } }

        private void Melden()
        {
            // The delegate is copied before the call, and an exception from a handler is
            // swallowed.
            var a = Geaendert; if (a != null) try { a(); } catch (Exception) { }
        }

        /// <summary>Die Anmeldung beginnen: das Gerät bestätigt der Benutzer im Browser.</summary>
        public async Task<DeviceAnmeldung> AnmeldungStarten()
        {
            if (!Verfuegbar) throw new InvalidOperationException(Sprache.T("Keine Twitch-Client-ID eingetragen"));
            // Twitch's device endpoint answers with a device code, a user code, a verification
            // URI, a poll interval and a lifetime.
            var antwort = await Formular(IdAdresse + "/oauth2/device", new Dictionary<string, string>
            {
                {"client_id",Client},{"scopes",string.Join(" ",Scopes)}
            });
            if (antwort.Key != 200) throw new Exception(Sprache.T("Twitch lehnt die Anmeldung ab ({0})", Fehlertext(antwort)));
            var d = antwort.Value;

            // Missing values fall back: no interval gives 5 seconds and 0 is raised to 1; no
            // expires_in gives 1800 seconds from now.
            var a = new DeviceAnmeldung
            {
                DeviceCode = Json.Str(d, "device_code"),
                UserCode = Json.Str(d, "user_code"),
                VerificationUri = Json.Str(d, "verification_uri"),
                Intervall = Math.Max(1, (int)(Json.Zahl(Json.Hole(d, "interval")) ?? 5)),
                AblaufUtc = DateTime.UtcNow.AddSeconds(Json.Zahl(Json.Hole(d, "expires_in")) ?? 1800)
            };
            if (string.IsNullOrEmpty(a.DeviceCode) || string.IsNullOrEmpty(a.UserCode))
                throw new Exception(Sprache.T("Antwort von Twitch unvollständig"));
            // Any verification URI that is not an absolute https address is replaced by the fixed
            // activation page.
            if (!Uri.TryCreate(a.VerificationUri ?? "", UriKind.Absolute, out Uri u) || u.Scheme != Uri.UriSchemeHttps)
                a.VerificationUri = "https://www.twitch.tv/activate";
            return a;
        }

        /// <summary>Wartet bis der Code bestätigt ist, abgelaufen oder der Dialog geschlossen wird.</summary>
        public async Task<bool> AnmeldungAbwarten(DeviceAnmeldung a, CancellationToken tok)
        {
            // Kept local so slow_down can lengthen it without changing the DeviceAnmeldung.
            var intervall = a.Intervall;
            while (DateTime.UtcNow < a.AblaufUtc)
            {
                // The wait comes before each poll; cancelling tok ends it with a
                // TaskCanceledException instead of a false result.
                await Task.Delay(intervall * 1000, tok);
                var ergebnis = await Formular(IdAdresse + "/oauth2/token", new Dictionary<string, string>
                {
                    {"client_id",Client},{"scopes",string.Join(" ",Scopes)},{"device_code",a.DeviceCode},
                    {"grant_type","urn:ietf:params:oauth:grant-type:device_code"}
                });
                if (ergebnis.Key == 200)
                {
                    // The token must be stored first, because NutzerHolen goes through Helix and
                    // thus Token.
                    TokenUebernehmen(ergebnis.Value);
                    await NutzerHolen();
                    Speichern();
                    Protokoll.Schreibe("Twitch: angemeldet als " + Login);
                    Melden();
                    return true;
                }
                // The error text is lowercased so the checks below match Twitch's codes in any
                // case.
                var fehler = (Fehlertext(ergebnis) ?? "").ToLowerInvariant();
                if (fehler.Contains("authorization_pending")) continue;
                // Each slow_down adds 5 seconds, so an interval of 5 becomes 10 and then 15.
                if (fehler.Contains("slow_down")) { intervall += 5; continue; }
                // Any other error ends the wait; an invalid or expired device code gets the
                // restart message.
                a.Fehler = fehler.Contains("invalid device code") || fehler.Contains("expired")
                    ? Sprache.T("Der Code ist abgelaufen. Bitte neu starten.")
                    : "Twitch: " + Fehlertext(ergebnis);
                return false;
            }
            // Reached when the lifetime from AnmeldungStarten has passed without confirmation.
            a.Fehler = Sprache.T("Der Code ist abgelaufen. Bitte neu starten.");
            return false;
        }

        /// <summary>Token für einen Aufruf holen, notfalls erneuert.</summary>
        public async Task<string> Token(bool erzwingen = false)
        {
            string r;
            lock (sperre)
            {
                // Without a refresh token nothing can be renewed, so this fails with the final
                // exception type that Pruefen catches.
                if (string.IsNullOrEmpty(refresh)) throw new EndgueltigException(Sprache.T("nicht bei Twitch angemeldet"));
                // The access token is reused only up to two minutes before expiry: with ablaufUtc
                // at 12:00:00 it is returned at 11:57:59 but refreshed at 11:58:00.
                if (!erzwingen && !string.IsNullOrEmpty(access) && DateTime.UtcNow < ablaufUtc.AddMinutes(-2)) return access;
                r = refresh;
            }
            await erneuern.WaitAsync();
            try
            {
                // Same check again after the semaphore, since a caller that waited here may find
                // the token already renewed by the one before it.
                lock (sperre) { if (!erzwingen && !string.IsNullOrEmpty(access) && DateTime.UtcNow < ablaufUtc.AddMinutes(-2)) return access; r = refresh; }

                var antwort = await Formular(IdAdresse + "/oauth2/token", new Dictionary<string, string>
                {
                    {"client_id",Client},{"grant_type","refresh_token"},{"refresh_token",r}
                });
                // 400 or 401 from the refresh request means the refresh token no longer works, so
                // the whole sign-in is dropped.
                if (antwort.Key == 400 || antwort.Key == 401)
                {
                    // Der Refresh-Token ist abgelaufen oder widerrufen – erneuern gelingt nicht mehr.
                    Protokoll.Schreibe("Twitch: Anmeldung abgelaufen (" + Fehlertext(antwort) + ")");
                    Vergessen();
                    throw new EndgueltigException(Sprache.T("Twitch-Anmeldung abgelaufen – bitte neu anmelden"));
                }
                // Other failures keep the stored tokens and throw an ordinary exception, so a
                // later call can try again.
                if (antwort.Key != 200) throw new Exception(Sprache.T("Token erneuern: {0}", Fehlertext(antwort)));
                TokenUebernehmen(antwort.Value);
                Speichern();
                lock (sperre) return access;
            }
            finally { erneuern.Release(); }
        }

        /// <summary>
        /// Ob die Anmeldung noch gilt. Ohne <paramref name="sofort"/> wird höchstens einmal
        /// pro Stunde bei Twitch nachgefragt.
        /// </summary>
        public async Task<bool> Pruefen(bool sofort = false)
        {
            if (!Angemeldet) return false;
            // Without sofort, a validation or token receipt in the last hour counts as valid
            // without asking Twitch.
            lock (sperre) if (!sofort && DateTime.UtcNow - geprueftUtc < TimeSpan.FromHours(1)) return true;
            string t;
            try { t = await Token(); }
            catch (EndgueltigException) { return false; }

            // The validate endpoint expects the "OAuth" prefix, not "Bearer" as Helix does.
            var antwort = await Anfrage(HttpMethod.Get, IdAdresse + "/oauth2/validate", "OAuth " + t, null);
            // On 401 the access token is forced to refresh once and validation is repeated.
            if (antwort.Key == 401)
            {
                try { t = await Token(true); }
                catch (EndgueltigException) { return false; }
                antwort = await Anfrage(HttpMethod.Get, IdAdresse + "/oauth2/validate", "OAuth " + t, null);
            }
            if (antwort.Key == 200)
            {
                lock (sperre)
                {
                    geprueftUtc = DateTime.UtcNow;
                    // The granted scopes from the validate answer replace the stored list.
                    if (Json.Hole(antwort.Value, "scopes") is System.Collections.IEnumerable rechte)
                        scopes = rechte.OfType<string>().ToList();
                }
                return true;
            }
            // Any status other than 200 or 401, such as a server error, still counts as signed in.
            return antwort.Key != 401;
        }

        public async Task Abmelden()
        {
            var t = default(string);
            // The access token is revoked if there is one, otherwise the refresh token; revoke
            // errors are ignored and local data is cleared either way.
            lock (sperre) t = access ?? refresh;
            if (!string.IsNullOrEmpty(t))
                try
                {
                    await Formular(IdAdresse + "/oauth2/revoke", new Dictionary<string, string>
                    { {"client_id",Client},{"token",t} });
                }
                catch (Exception) { }
            Protokoll.Schreibe("Twitch: abgemeldet");
            Vergessen();
        }

        private void Vergessen()
        {
            // Resets every field, so Angemeldet becomes false and Token throws until the next
            // sign-in.
            lock (sperre) { refresh = benutzerId = login = anzeigename = access = null; scopes = new List<string>(); ablaufUtc = geprueftUtc = DateTime.MinValue; }
            // The file is deleted only when storage is on, and a failing delete is ignored.
            if (!Speicher.Aus) try { if (File.Exists(Datei)) File.Delete(Datei); } catch (Exception) { }
            Melden();
        }

        private void TokenUebernehmen(Dictionary<string, object> d)
        {
            var t = Json.Str(d, "access_token");
            var r = Json.Str(d, "refresh_token");
            if (string.IsNullOrEmpty(t)) throw new Exception(Sprache.T("Twitch lieferte kein Token"));
            // With no expires_in a lifetime of 3600 seconds is assumed.
            var ablauf = Json.Zahl(Json.Hole(d, "expires_in")) ?? 3600;
            lock (sperre)
            {
                access = t;
                // A response without a refresh token keeps the old one.
                if (!string.IsNullOrEmpty(r)) refresh = r;
                // The lifetime is at least 60 seconds, so expires_in 30 gives an expiry one minute
                // from now.
                ablaufUtc = DateTime.UtcNow.AddSeconds(Math.Max(60, ablauf));
                geprueftUtc = DateTime.UtcNow;
                // A string is also IEnumerable, so it is excluded to keep a plain scope string
                // from being read as single characters.
                if (Json.Hole(d, "scope") is System.Collections.IEnumerable rechte && !(rechte is string))
                    scopes = rechte.OfType<string>().ToList();
            }
        }

        private async Task NutzerHolen()
        {
            var antwort = await Helix(HttpMethod.Get, "/users", null);
            // Helix /users with no parameters returns the token's own user as the first entry of
            // data.
            var zeile = Json.Hole(antwort.Value, "data") is System.Collections.IEnumerable reihe
                ? reihe.OfType<Dictionary<string, object>>().FirstOrDefault() : null;
            if (antwort.Key != 200 || zeile == null) throw new Exception(Sprache.T("Twitch-Konto nicht lesbar ({0})", Fehlertext(antwort)));
            lock (sperre)
            {
                benutzerId = Json.Str(zeile, "id");
                // Login and display name are cut by Ereignis.Saeubern to 40 characters; without a
                // display name the login is used.
                login = Ereignis.Saeubern(Json.Str(zeile, "login"), 40);
                anzeigename = Ereignis.Saeubern(Json.Str(zeile, "display_name"), 40) ?? login;
            }
        }

        /// <summary>Einen Helix-Aufruf ausführen; bei HTTP 401 wird er einmal mit
        /// erneuertem Token wiederholt.</summary>
        public async Task<KeyValuePair<int, Dictionary<string, object>>> Helix(
            HttpMethod methode, string pfad, object koerper = null)
        {
            var antwort = await Anfrage(methode, HelixAdresse + pfad,
                "Bearer " + await Token(), koerper);
            // On 401 the same request is sent once more with a forcibly refreshed token; a second
            // 401 is returned to the caller.
            return antwort.Key == 401 ? await Anfrage(methode, HelixAdresse + pfad,
                "Bearer " + await Token(true), koerper) : antwort;
        }

        private static async Task<KeyValuePair<int, Dictionary<string, object>>> Anfrage(
            HttpMethod methode, string url, string autorisierung, object koerper)
        {
            using (var n = new HttpRequestMessage(methode, url))
            {
                n.Headers.TryAddWithoutValidation("Authorization", autorisierung);
                n.Headers.TryAddWithoutValidation("Client-Id", Client);
                // A body object is sent as UTF-8 JSON; without one the request has no content.
                if (koerper != null) n.Content = new StringContent(Json.Text(koerper), Encoding.UTF8, "application/json");
                using (var a = await http.SendAsync(n)) return await Lesen(a);
            }
        }

        private static async Task<KeyValuePair<int, Dictionary<string, object>>> Formular(
            string url, Dictionary<string, string> felder)
        {
            // The token endpoints take form fields, not JSON.
            using (var a = await http.PostAsync(url, new FormUrlEncodedContent(felder)))
                return await Lesen(a);
        }

        private static async Task<KeyValuePair<int, Dictionary<string, object>>> Lesen(HttpResponseMessage a)
        {
            var text = a.Content == null ? "" : await a.Content.ReadAsStringAsync();
            Dictionary<string, object> d = null;
            // Bodies of 1 MiB or more, or ones that do not parse, leave the dictionary empty while
            // the status code is kept.
            if (text.Length > 0 && text.Length < 1024 * 1024) try { d = Json.Objekt(text); } catch (Exception) { }
            return new KeyValuePair<int, Dictionary<string, object>>((int)a.StatusCode, d ?? new Dictionary<string, object>());
        }

        private static string Fehlertext(KeyValuePair<int, Dictionary<string, object>> a)
        {
            // Twitch's message field is preferred over error; without either the text is "HTTP"
            // with the status code.
            var t = Json.Str(a.Value, "message") ?? Json.Str(a.Value, "error");
            return Ereignis.Saeubern(t ?? ("HTTP " + a.Key), 160);
        }

        /// <summary>Gespeicherte Anmeldung von der Platte laden.</summary>
        public void Laden()
        {
            if (Speicher.Aus) return;
            try
            {
                if (!File.Exists(Datei)) return;
                var d = Json.Objekt(File.ReadAllText(Datei, Encoding.UTF8));
                // Without a readable refresh token nothing is loaded and the account stays signed
                // out.
                var refresh = ObsSpeicher.Entschluesseln(Json.Str(d, "refreshDpapi"));
                if (string.IsNullOrEmpty(refresh)) return;
                lock (sperre)
                {
                    benutzerId = Json.Str(d, "benutzerId"); login = Json.Str(d, "login");
                    anzeigename = Json.Str(d, "anzeigename");
                    this.refresh = refresh;
                    access = ObsSpeicher.Entschluesseln(Json.Str(d, "accessDpapi"));
                    // An unreadable expiry becomes DateTime.MinValue, so the first Token call
                    // refreshes.
                    ablaufUtc = DateTime.TryParse(Json.Str(d, "ablaufUtc"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime a) ? a : DateTime.MinValue;
                    if (Json.Hole(d, "scopes") is System.Collections.IEnumerable r) scopes = r.OfType<string>().ToList(); else scopes = new List<string>();
                }
            }
            catch (Exception ex) { Protokoll.Schreibe("Twitch-Anmeldung lesen: " + ex.Message); }
        }

        private void Speichern()
        {
            if (Speicher.Aus) return;
            try
            {
                Dictionary<string, object> d; string refresh, access, benutzerId, login, anzeigename; DateTime ablauf; List<string> scopes;
                // The fields are copied under the lock, so encryption and file writing run without
                // holding it.
                lock (sperre) { refresh = this.refresh; access = this.access; benutzerId = this.benutzerId; login = this.login; anzeigename = this.anzeigename; ablauf = ablaufUtc; scopes = this.scopes.ToList(); }
                d = new Dictionary<string, object>
                {
                    {"benutzerId",benutzerId},{"login",login},{"anzeigename",anzeigename},
                    {"scopes",scopes.ToArray()},
                    // Tokens nie im Klartext auf die Platte.
                    {"accessDpapi",ObsSpeicher.Verschluesseln(access)},{"refreshDpapi",ObsSpeicher.Verschluesseln(refresh)},
                    {"ablaufUtc",ablauf.ToString("o",CultureInfo.InvariantCulture)}
                };
                Directory.CreateDirectory(Speicher.Ordner);
                // The data is written to a temporary file first, so an interrupted write leaves
                // the previous file in place.
                var tmp = Datei + ".tmp";
                File.WriteAllText(tmp, Json.Text(d), new UTF8Encoding(false));
                // File.Replace needs an existing target, so the first save moves the temporary
                // file instead.
                if (File.Exists(Datei)) File.Replace(tmp, Datei, null); else File.Move(tmp, Datei);
            }
            catch (Exception ex) { Protokoll.Schreibe("Twitch-Anmeldung speichern: " + ex.Message); }
        }
    }
}

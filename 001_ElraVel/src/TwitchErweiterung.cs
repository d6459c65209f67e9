using System;
using System.Collections.Generic;
using System.Linq;

namespace ElraVel
{
    /// <summary>
    /// Verbindung zwischen Studio und den ValdeRel-Panels in Twitch.
    /// Schreibt – solange die Funktion im Studio eingeschaltet ist – alle drei Sekunden die Momentdaten an den Gäste-Dienst, der sie per Twitch-PubSub an
    /// alle Panels im Stream verteilt. Die Daten werden außerdem ab und zu zum Speichern mitgeschickt, damit ein Panel sich beim Laden der
    /// Seite sofort einordnen kann.
    /// </summary>
    public static class TwitchErweiterung
    {
        // ----------------------------------------------------------------------
        // Anbindung ans Studio
        // ----------------------------------------------------------------------

        /// <summary>Die gemeinsame Konfiguration</summary>
        public static Func<Einstellungen> Einst;

        // ----------------------------------------------------------------------
        // Zustand
        // ----------------------------------------------------------------------

        /// <summary>Wo der Dienst erreichbar ist.</summary>
        public static string RelayAdresse = "https://relay.example/api/twitch-ext";

        public static Zustand Zustand { get; private set; } = Zustand.Aus;

        /// <summary>Kurzer Text für die Oberfläche; wird auch außerhalb des UI-Fadens gesetzt.</summary>
        public static string Status { get; private set; }

        /// <summary>Meldet Zustand und Text geändert, der Aufrufer dreht selbst auf den Oberflächen-Faden um.</summary>
        public static event Action Geaendert;

        /// <summary>Liefert das Zugangstoken für den Gäste-Dienst per asynchroner Rückgabe. Erzwingt der Parameter den Erneuerungs-Weg.</summary>
        public static Func<bool, System.Threading.Tasks.Task<string>> TokenQuelle = erzwingen => TwitchKonto.Konto.Token(erzwingen);
        /// <summary>ist ein Twitch-Konto unter der eigenen Anwendung angebunden?</summary>
        public static Func<bool> Angemeldet = () => TwitchKonto.Verfuegbar && TwitchKonto.Konto.Angemeldet;

        // ----------------------------------------------------------------------
        // Schalter
        // ----------------------------------------------------------------------

        /// <summary>Ob das Panel den Stream als live zeigt; standardmäßig nicht.</summary>
        public static Func<bool> Live = () => false;

        /// <summary>Name des angebundenen Twitch-Kontos, sonst null.</summary>
        public static Func<string> KontoName = () => TwitchKonto.Verfuegbar && TwitchKonto.Konto.Angemeldet ? (TwitchKonto.Konto.Anzeigename ?? TwitchKonto.Konto.Login) : null;

        // ----------------------------------------------------------------------
        // Grenzen und Timings
        // ----------------------------------------------------------------------

        public static int TaktMs       = 3000;    // wie oft nachgeschaut wird
        public static int SpeichernMs  = 60000;   // wie oft die Konfiguration im Gäste-Speicher erneuert wird
        public static int HerzschlagMs = 300000;  // auch bei gleichen Daten senden
        public static int PauseMs      = 30000;   // nach Fehlern eine Weile ruhen
        /// <summary>
        /// A single shared client is used for all runs.
        /// </summary>
        private static readonly System.Net.Http.HttpClient http = Netz.Client();
        private static readonly object sperre = new object();
        private static System.Threading.Timer takt;
        private static int laeuft;
        private static string gesendet;
        private static string gespeichert;
        private static DateTime zuletztGesendet;
        private static DateTime zuletztGespeichert;
        private static DateTime pauseBis;
        private static bool neuErzwingen;

        /// <summary>Schaltet die Erweiterung ein oder aus. Die Verbindung kommt im Hintergrund zustande; Fehler erscheinen nur im Status, nie als Dialog.</summary>
        public static void Setzen(bool an)
        {
            lock (sperre)
            {
                // Switching on twice or off twice does nothing, so an existing timer is never
                // replaced or disposed a second time.
                if (an == (takt != null)) return;
                if (an)
                {
                    // Clearing both copies makes the first tick after switching on count as neu
                    // and as speichern. zuletztGesendet is not reset, but that does not matter
                    // because neu is already true.
                    gespeichert = null; gesendet = null;
                    pauseBis = DateTime.MinValue; zuletztGespeichert = DateTime.MinValue;
                    // The first tick fires after 500 ms and then every TaktMs. A later change to
                    // TaktMs affects only the next switch-on.
                    takt = new System.Threading.Timer(_ => Takt(), null, 500, TaktMs);
                    Melden(Zustand.Verbindet, Sprache.T("verbindet …"));
                }
                else
                {
                    takt.Dispose(); takt = null;
                    Melden(Zustand.Aus, Sprache.T("aus"));
                }
            }
        }

        /// <summary>Setzt Zustand und Text und meldet die Änderung über <see cref="Geaendert"/>.</summary>
        private static void Melden(Zustand z, string text)
        {
            // Melden can be reached from a run still in flight after Setzen(false). Once takt is
            // null, only the Aus state gets through, so a late Verbunden or Fehler cannot
            // overwrite "aus".
            if (z != Zustand.Aus && takt == null) return; // nach dem Ausschalten keine späten Meldungen mehr
            Zustand = z; Status = text;
            var e = Geaendert;
            if (e != null) try { e(); } catch { }
        }

        // ----------------------------------------------------------------------
        // Was an die Panels geht
        // ----------------------------------------------------------------------

        /// <summary>Alles, was ein Panel im Stream anzeigt. Klein halten: die Daten gehen alle paar Sekunden hinaus.</summary>
        public static Dictionary<string, object> Daten(Einstellungen e)
        {
            // At most three goals go out. The current value is the start value plus the session
            // total for that type and currency, rounded to 2 places. For example, 10 + 5.456 gives
            // 15.46. The currency is sent only for donation goals.
            var ziele = (e.ziele ?? new List<Ziel>()).Take(3).Select(z => (object)new Dictionary<string, object> {
                ["t"] = z.titel, ["art"] = z.art, ["w"] = z.art == "spenden" ? z.waehrung : null,
                ["s"] = Math.Round(z.startwert + Zentrale.Sitzung.Summe(z.art, z.waehrung), 2), ["z"] = z.zielwert
            }).ToList();
            return new Dictionary<string, object> {
                ["name"]     = PanelName(e.name),
                ["design"]   = e.variante, ["thema"] = e.thema, ["sprache"] = e.sprache,
                ["farben"]   = e.farben == null ? null : new Dictionary<string, object> { ["p"] = e.farben.primaer, ["s"] = e.farben.sekundaer, ["a"] = e.farben.akzent },
                ["live"]     = Live(),
                ["ziele"]    = ziele,
                ["zuletzt"]  = Zuletzt(8)
            };
        }

        /// <summary>Der eigene Name; ist er leer oder noch die Vorgabe, der Name des Twitch-Kontos.</summary>
        private static string PanelName(string name)
        {
            // A name that is empty or still the default from new Einstellungen() is replaced by
            // the account name. If there is no account name, the original value stays, even if it
            // is empty.
            if (!string.IsNullOrWhiteSpace(name) && name.Trim() != new Einstellungen().name) return name;
            var konto = KontoName();
            return string.IsNullOrWhiteSpace(konto) ? name : konto;
        }

        /// <summary>Die letzten Ereignisse bereits im Panelformat, für alle Plattformen zusammen.</summary>
        private static List<object> Zuletzt(int max)
        {
            var liste = new List<Dictionary<string, object>>();
            var hoehepunkte = Json.Hole(Zentrale.Sitzung.Objekt(), "highlights") as Dictionary<string, object>;
            // Takes every entry from every family under highlights, across all platforms. Entries
            // that are not dictionaries are skipped.
            if (hoehepunkte != null) foreach (var fam in hoehepunkte) if (fam.Value is System.Collections.IEnumerable reihe) foreach (var x in reihe) if (x is Dictionary<string, object> d) liste.Add(d);
            // Sorting is by the zeit string, descending, and ordinal, not by date value. Entries
            // without zeit come last. Unknown types are dropped before Take(max), so up to max
            // known entries remain.
            return liste.OrderByDescending(d => Json.Str(d, "zeit") ?? "").Select(d => {
                var art = PanelArt(Json.Str(d, "art"));
                if (art == null) return null;
                // Only donation, bits and raid carry an amount. The currency is sent for donations
                // only.
                bool mitMenge = art == "spende" || art == "bits" || art == "raid";
                return (object)new Dictionary<string, object> {
                    ["art"] = art, ["n"] = Json.Str(d, "name") ?? "?",
                    ["m"] = mitMenge ? Json.Hole(d, "menge") : null,
                    ["w"] = art == "spende" ? Json.Str(d, "waehrung") : null
                };
            }).Where(x => x != null).Take(max).ToList();
        }

        /// <summary>Vom gemeinsamen Ereignis-Schlüssel zur Panel-Art; unbekannte Arten ergeben null.</summary>
        public static string PanelArt(string art) { switch (art)
        {
            case "follow": return "follow";
            // Several source keys map to one panel type, so panels only need to know the six types
            // listed here.
            case "sub": case "resub": case "geschenk": case "mitglied": return "sub";
            case "raid": return "raid";
            case "bits": return "bits";
            case "superchat": case "spende": return "spende";
            case "geschenk-tiktok": return "tiktok";
            default: return null;
        } }

        // ----------------------------------------------------------------------
        // Takt
        // ----------------------------------------------------------------------

        /// <summary>Der eigentliche Ablauf. Läuft pro Takt einmal, überlappt sich aber nie und fragt ein angebundenes Twitch-Konto nur ab, wenn es gebraucht wird.</summary>
        private static async void Takt()
        {
            // Single-flight guard: a timer tick that arrives while the previous async run is still
            // awaiting returns at once, so runs never overlap. The flag is cleared only in the
            // finally block, so every path out releases it.
            if (System.Threading.Interlocked.Exchange(ref laeuft, 1) == 1) return;
            try
            {
                var jetzt = DateTime.UtcNow;
                if (jetzt < pauseBis) return;
                var e = Einst == null ? null : Einst();
                if (e == null) return;
                // When no account is linked, the run also pauses for PauseMs instead of repeating
                // the status every 3 s.
                if (!Angemeldet()) { Melden(Zustand.Fehler, Sprache.T("bitte oben mit Twitch anmelden")); pauseBis = jetzt.AddMilliseconds(PauseMs); return; }
                string daten = Json.Text(Daten(e));
                // Three reasons to send. neu means the data changed since the last accepted send.
                // herzschlag means HerzschlagMs (300000 ms, 5 minutes) have passed even with
                // identical data. speichern means the data differs from the stored copy and at
                // least SpeichernMs (60000 ms) have passed since the last store. With none of them
                // true, no token is fetched and no request goes out.
                bool neu = daten != gesendet, herzschlag = (jetzt - zuletztGesendet).TotalMilliseconds >= HerzschlagMs, speichern = daten != gespeichert && (jetzt - zuletztGespeichert).TotalMilliseconds >= SpeichernMs;
                if (!neu && !herzschlag && !speichern) return;
                var token = await TokenQuelle(neuErzwingen);
                // The forced renewal is requested for exactly one token fetch. The flag is cleared
                // before sending, so a second 401 sets it again and the retry after the pause
                // renews once more.
                neuErzwingen = false;
                // The body is built by hand because daten is already JSON text. The same text is
                // compared against gesendet and gespeichert, which makes the change check depend
                // on stable serialisation.
                var leib = "{\"daten\":" + daten + ",\"speichern\":" + (speichern ? "true" : "false") + "}";
                var anfrage = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, RelayAdresse + "/senden")
                {
                    Content = new System.Net.Http.StringContent(leib, System.Text.Encoding.UTF8, "application/json")
                };
                anfrage.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                System.Net.Http.HttpResponseMessage antwort;
                // Every request is cancelled after 15 s. The cancellation lands in the general
                // catch and causes a pause.
                using (var ablauf = new System.Threading.CancellationTokenSource(15000))
                    antwort = await http.SendAsync(anfrage, ablauf.Token);
                string text = await antwort.Content.ReadAsStringAsync();
                int code = (int)antwort.StatusCode;
                Dictionary<string, object> d = null;
                // A body that is not JSON leaves d null, and the code then drives the error
                // message.
                try { d = Json.Objekt(text); } catch { }
                // Success needs all three conditions: HTTP 200, a readable JSON body, and ok
                // exactly true. A 200 without ok falls through to the error branch below.
                if (code == 200 && d != null && Json.Hole(d, "ok") is bool ok && ok)
                {
                    gesendet = daten; zuletztGesendet = jetzt;
                    // The config counts as stored only when the reply carries konfig 204.
                    // Otherwise gespeichert stays old and the next due interval sends speichern
                    // again.
                    if ((Json.Zahl(Json.Hole(d, "konfig")) ?? -1) == 204) { gespeichert = daten; zuletztGespeichert = jetzt; }
                    Melden(Zustand.Verbunden, Sprache.T("sendet ans Panel · zuletzt {0}", DateTime.Now.ToString("HH:mm:ss")));
                }
                else
                {
                    // grund is read with d possibly null. The 503 and 502 texts apply only when
                    // both the code and the reason match; otherwise the general HTTP text is used.
                    var grund = Json.Str(d, "fehler");
                    if (code == 401) { neuErzwingen = true; Fehler(Sprache.T("Twitch-Anmeldung wird erneuert …")); }
                    else if (code == 503 && grund == "nicht-eingerichtet") Fehler(Sprache.T("Die ValdeRel-Erweiterung ist auf dem Server noch nicht eingerichtet."));
                    else if (code == 502 && grund == "extension") Fehler(Sprache.T("Twitch lehnt ab (HTTP {0}) – ist die ValdeRel-Erweiterung auf deinem Kanal aktiviert?", Json.Zahl(Json.Hole(d, "pubsub")) ?? 0));
                    else if (code == 429) Fehler(Sprache.T("zu viele Updates – kurze Pause"));
                    else if (code == 200) Fehler(Sprache.T("Twitch hat nicht angenommen (HTTP {0})", Json.Zahl(Json.Hole(d, "pubsub")) ?? 0));
                    else Fehler(Sprache.T("Server antwortet mit HTTP {0}", code));
                }
            }
            catch (EndgueltigException ex) { Fehler(ex.Message); }
            catch (Exception ex) { Fehler(Sprache.T("nicht erreichbar: {0}", Anbindung.Kurz(ex))); }
            finally { System.Threading.Interlocked.Exchange(ref laeuft, 0); }
        }

        /// <summary>
        /// Every error sets a pause of PauseMs (30 s). Until then Takt returns straight after the
        /// time check, which also covers 401 and 429.
        /// </summary>
        private static void Fehler(string text) { pauseBis = DateTime.UtcNow.AddMilliseconds(PauseMs); Melden(Zustand.Fehler, text); }
    }
}

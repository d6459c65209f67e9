using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace ElraVel
{
    /// <summary>Momente merken: markiert den Twitch-VOD und speichert – falls der OBS-Replaybuffer läuft – den Clip mit.</summary>
    public static class Momente
    {
        /// <summary>Scope, den der Twitch-Marker braucht.</summary>
        public const string MarkerScope = "channel:manage:broadcast";

        /// <summary>Höchstens so viele Momente werden aufbewahrt.</summary>
        public const int Max = 300;

        public static Func<Einstellungen> Einst;
        public static Func<ObsDienst> Obs;

        private static readonly object sperre = new object();
        private static List<Moment> liste = new List<Moment>();
        private static DateTime gesperrtBis = DateTime.MinValue;
        private static DateTime letzterManuell = DateTime.MinValue;

        /// <summary>Stimmen pro Person: Zeitpunkt der letzten Stimme.</summary>
        private static readonly Dictionary<string, DateTime> stimmen = new Dictionary<string, DateTime>();

        private static string Datei => Path.Combine(Speicher.Ordner, "momente.json");

        // ---------------------------------------------------------------- OBS

        /// <summary>Pfad der ZULETZT gespeicherten Replay. Ereignis im Empfangsthread, Lesen im Momente-Worker – deshalb unter der gemeinsamen Sperre.</summary>
        private static string replayPfad;
        private static bool angebunden;

        /// <summary>Empfängt !clip und !moment aus dem Chat und hört auf gespeicherte Replays.</summary>
        public static void Anbinden()
        {
            Befehle.Empfangen -= Befehl;
            Befehle.Empfangen += Befehl;
            var o = Obs != null ? Obs() : null;
            if (o != null && !angebunden)
            {
                angebunden = true;
                o.Verbindung.EreignisEmpfangen += (typ, d) =>
                {
                    if (typ == "ReplayBufferSaved")
                        lock (sperre) replayPfad = Json.Str(d, "savedReplayPath");
                };
            }
        }

        /// <summary>Kennung der aktuellen Übertragung, „0" ohne Sitzung.</summary>
        private static string SitzungsKennung()
        {
            var s = Zentrale.Sitzung.Start;
            return s.HasValue ? s.Value.UtcTicks.ToString(CultureInfo.InvariantCulture) : "0";
        }

        /// <summary>Sekunden seit Streamstart: laufende OBS-Übertragung, sonst Sitzungsbeginn. 0 ohne Sitzung – Merken geht weiterhin.</summary>
        private static double StreamSek()
        {
            var o = Obs != null ? Obs() : null;
            if (o != null && o.Live && o.StreamDauer.TotalSeconds > 0) return Math.Round(o.StreamDauer.TotalSeconds);
            var s = Zentrale.Sitzung.Start;
            return s.HasValue ? Math.Max(0, Math.Round((DateTimeOffset.Now - s.Value).TotalSeconds)) : 0;
        }

        private static void Befehl(ChatBefehl b)
        {
            if (b.Befehl != "clip" && b.Befehl != "moment") return;
            var e = Einst != null ? Einst() : null;
            if (e == null || !e.momente.chat) return;
            string wer = null;
            lock (sperre)
            {
                var jetzt = DateTime.UtcNow;
                if (jetzt < gesperrtBis) return;
                stimmen[b.Schluessel] = jetzt;               // zählt, auch wenn noch nicht genug zusammen sind
                foreach (var t in stimmen.Where(x => (jetzt - x.Value).TotalSeconds > e.momente.chatSek).Select(x => x.Key).ToList())
                    stimmen.Remove(t);
                if (!b.Mod && stimmen.Count < e.momente.chatAnzahl) return;
                wer = b.Mod ? b.Name : Sprache.T("{0} Zuschauer", stimmen.Count);
                stimmen.Clear();
                gesperrtBis = jetzt.AddSeconds(e.momente.sperreSek);
            }
            Beobachten(Merken("chat", wer));                 // Ausnahmen blieben sonst unbeobachtet
        }

        private static void Beobachten(Task<string> t)
        {
            t.ContinueWith(x =>
            {
                if (x.Exception != null) Protokoll.Schreibe("Clip-Radar: " + Anbindung.Kurz(x.Exception));
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>Merkt einen Moment: Zeitmarke des laufenden Streams, optional Twitch-Marker und optional Replay-Clip. Nur mit GlowCast Pro.</summary>
        public static async Task<string> Merken(string quelle, string wer)
        {
            var e = Einst != null ? Einst() : new Einstellungen();
            if (!Lizenz.Premium) throw new InvalidOperationException(Sprache.T("Nur mit {0} Pro", "GlowCast"));
            lock (sperre)
            {
                // Manuelles Merken höchstens alle 3 Sekunden; Chat-Meldungen prüft schon Befehl().
                if (quelle != "chat")
                {
                    var gerade = (DateTime.UtcNow - letzterManuell).TotalSeconds;
                    if (gerade < 3) throw new InvalidOperationException(Sprache.T("Gerade erst gemerkt"));
                }
                if (quelle != "chat") letzterManuell = DateTime.UtcNow;
            }

            var m = new Moment
            {
                zeit = Json.Zeit(DateTimeOffset.Now),
                quelle = quelle,
                wer = Ereignis.Saeubern(wer ?? "", 60),
                streamSek = StreamSek(),
                // Kennung der aktuellen Übertragung, „0" ohne Sitzung.
                sitzung = SitzungsKennung()
            };
            m.marker = e.momente.marker ? await Marker(m) : "aus";
            m.replay = e.momente.replay ? await Replay() : "aus";

            lock (sperre)
            {
                liste.Add(m);
                if (liste.Count > Max) liste.RemoveRange(0, liste.Count - Max);
            }
            Speichern();
            StreamStory.Merken("moment", m.wer);                  // jeder Moment ist auch eine Erinnerung
            // Chat- und manuelle Momente melden sich beide.
            Zentrale.Senden("moment", new Dictionary<string, object> { { "quelle", quelle }, { "wer", m.wer }, { "streamSek", m.streamSek } });

            var teile = new List<string> { Sprache.T("Moment gemerkt ({0})", Zeitmarke(m.streamSek)) };
            if (m.marker == "ok") teile.Add(Sprache.T("Twitch-Marker gesetzt"));
            // „nicht aktiv" und „aus" sind KEIN Erfolg.
            if (m.replay != null && (m.replay == Sprache.T("gespeichert") || (m.replay.IndexOfAny(Path.GetInvalidPathChars()) < 0 && Path.IsPathRooted(m.replay)))) teile.Add(Sprache.T("Replay gespeichert"));
            return string.Join(" · ", teile);
        }

        private static async Task<string> Marker(Moment m)
        {
            var k = TwitchKonto.Konto;
            if (!TwitchKonto.Verfuegbar || !k.Angemeldet) return Sprache.T("kein Twitch-Login");
            if (!k.ErteilteScopes.Contains(MarkerScope)) return Sprache.T("Recht fehlt (neu anmelden)");
            try
            {
                var beschr = Sprache.T("GlowCast-Moment") + (string.IsNullOrEmpty(m.wer) ? "" : " · " + m.wer);
                if (beschr.Length > 140) beschr = beschr.Substring(0, 140);
                var antw = await k.Helix(System.Net.Http.HttpMethod.Post, "/streams/markers",
                    new Dictionary<string, object> { { "user_id", k.BenutzerId }, { "description", beschr } });
                if (antw.Key == 200) return "ok";
                return antw.Key == 404 ? Sprache.T("Twitch ist nicht live") : Sprache.T("Twitch: HTTP {0}", antw.Key);
            }
            catch (Exception ex) { return Anbindung.Kurz(ex); }
        }

        /// <summary>Speichert den Replaybuffer; liefert den Pfad aus dem Ereignis, sonst nach vier Sekunden „gespeichert".</summary>
        private static async Task<string> Replay()
        {
            var o = Obs != null ? Obs() : null;
            if (o == null || !o.Verbindung.Bereit) return Sprache.T("ohne OBS");
            try
            {
                var buf = await o.Verbindung.Anfrage("GetReplayBufferStatus");
                if (!(Json.Hole(buf, "outputActive") is bool aktiv && aktiv)) return "nicht aktiv";
                lock (sperre) replayPfad = null;
                await o.Verbindung.Anfrage("SaveReplayBuffer");
                for (int i = 0; i < 40; i++)
                {
                    lock (sperre) { if (replayPfad != null) return replayPfad; }
                    await Task.Delay(100);
                }
                return Sprache.T("gespeichert");
            }
            catch (Exception ex) { return Anbindung.Kurz(ex); }
        }

        /// <summary>„3:42:09" zum Mitzählen der laufenden Übertragung.</summary>
        public static string Zeitmarke(double sek)
        {
            var t = TimeSpan.FromSeconds(Math.Max(0, sek));
            return ((int)t.TotalHours).ToString(CultureInfo.InvariantCulture) + ":" + t.Minutes.ToString("00") + ":" + t.Seconds.ToString("00");
        }

        public static List<Moment> Liste
        {
            get { lock (sperre) return liste.ToList(); }
        }

        /// <summary>Nur die Momente der AKTUELLEN Übertragung.</summary>
        public static List<Moment> DieseSitzung
        {
            get
            {
                var s = SitzungsKennung();
                lock (sperre) return liste.Where(m => m.sitzung == s).ToList();
            }
        }

        /// <summary>Die Momente als Text – für die Zwischenablage und den Rückblick.</summary>
        public static string Text()
        {
            return string.Join("\r\n", DieseSitzung.Select(m => Zeitmarke(m.streamSek) + " " + Sprache.T("Moment") + (string.IsNullOrEmpty(m.wer) ? "" : " – " + m.wer)));
        }

        public static void Laden()
        {
            try
            {
                if (Speicher.Aus || !File.Exists(Datei)) return;
                var d = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<List<Moment>>(File.ReadAllText(Datei, System.Text.Encoding.UTF8)) ?? new List<Moment>();
                lock (sperre) liste = d.Where(m => m != null).Skip(Math.Max(0, d.Count - Max)).ToList();
            }
            catch (Exception ex) { Protokoll.Schreibe("Momente laden: " + ex.Message); }
        }

        private static void Speichern()
        {
            if (Speicher.Aus) return;
            List<Moment> kopie; lock (sperre) kopie = liste.ToList();
            try
            {
                Directory.CreateDirectory(Speicher.Ordner);
                File.WriteAllText(Datei, Json.Text(kopie), new System.Text.UTF8Encoding(false));
            }
            catch (Exception ex) { Protokoll.Schreibe("Momente speichern: " + ex.Message); }
        }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ElraVel
{
    /// <summary>
    /// Der OBS-Dienst: die eine Verbindung zu OBS, die Einstellungen aus obs.json und der aus
    /// OBS gespiegelte Stand (Szenen, Live, Aufnahme). Szenenwechsel, Neuladen, die
    /// Ein-Klick-Einrichtung und die Automatik laufen hier.
    ///
    /// Übergang: Zentrale.Senden("uebergang", { aktion, dauerMs, text }) an uebergang.html.
    /// aktion "zudecken" deckt das Bild in dauerMs / 2 ab, danach schaltet GlowCast um;
    /// aktion "aufdecken" gibt es in dauerMs / 2 wieder frei. dauerMs ist die Gesamtdauer
    /// (Einstellungen.uebergang.dauerMs), text der Name der Zielszene in OBS.
    /// </summary>
    public class ObsDienst
    {
        private readonly Steuerung st;
        private readonly object sperre = new object();
        private readonly ObsEinst einst;
        /// <summary>Schalter, Lizenz und Zugangsdaten der zuletzt angewendeten Verbindung.</summary>
        private string sig;
        private Timer takt;
        private int taktLaeuft;
        private DateTimeOffset? letzterTakt;

        // Mirrored from OBS events and the poll; read and written only under sperre.
        private bool live, aufnahme, aufnahmePause, studioModus;
        private string programm, vorschau;
        private List<string> szenen = new List<string>();
        private Dictionary<string, object> streamStatus;
        private TimeSpan streamDauer, aufnahmeDauer;
        private DateTime streamStand, aufnahmeStand;

        public ObsVerbindung Verbindung { get; } = new ObsVerbindung();
        public bool Vorschau { get; }
        /// <summary>Das lebende Objekt: die OBS-Seite schreibt direkt hinein.</summary>
        public ObsEinst Einst { get { return einst; } }
        /// <summary>Verbindung, Szene, Live oder Aufnahme haben sich geändert.</summary>
        public event Action Geaendert;
        /// <summary>Die Programmszene (null nach dem Trennen); auch wenn sie nach dem Verbinden erstmals bekannt wird.</summary>
        public event Action<string> SzeneGewechselt;

        public ObsDienst(Steuerung st, bool vorschau)
        {
            this.st = st;
            Vorschau = vorschau;
            if (vorschau)
            {
                // The preview never connects; it shows the planned scenes with the first on air
                // and saves nothing.
                einst = new ObsEinst();
                einst.Normalisieren();
                szenen = ObsPlan.Szenen.Select(s => s.Name).ToList();
                programm = szenen[0];
                return;
            }
            einst = ObsSpeicher.Laden();
            Verbindung.Geaendert += () => Geaendert?.Invoke();
            Verbindung.Identifiziert += Angemeldet;
            Verbindung.Getrennt += Zuruecksetzen;
            Verbindung.EreignisEmpfangen += Ereignis;
        }

        /// <summary>Zugangsdaten übernehmen und verbinden – nur eingeschaltet und mit Pro.</summary>
        public void Starten()
        {
            lock (sperre) sig = null;
            Anwenden();
        }

        /// <summary>
        /// Dieselbe Entscheidung erneut (Lizenzwechsel, geänderte Einstellungen). Neu verbunden wird
        /// nur, wenn sich Schalter, Lizenz, Host, Port oder Passwort geändert haben.
        /// </summary>
        public void Anwenden()
        {
            if (Vorschau) return;
            bool frei = Lizenz.ObsFrei;
            string neu = einst.aktiv + "|" + frei + "|" + einst.host + "|" + einst.port + "|" + einst.passwortDpapi;
            lock (sperre)
            {
                if (neu == sig) return;
                sig = neu;
            }
            Verbindung.Host = einst.host;
            Verbindung.Port = einst.port;
            Verbindung.Passwort = ObsSpeicher.Entschluesseln(einst.passwortDpapi);
            if (!einst.aktiv) Verbindung.Aus(new Satz("aus"));
            else if (!frei) Verbindung.Aus(new Satz("nur mit Pro"));
            else Verbindung.Starten();
        }

        public void Beenden()
        {
            TaktSetzen(false);
            Verbindung.Stoppen();
            if (!Vorschau) ObsSpeicher.Speichern(einst);
        }

        /// <summary>Ändern, prüfen, speichern, melden; mit anwenden danach auch die Verbindung.</summary>
        public void Aendern(Action<ObsEinst> aenderung, bool anwenden = true)
        {
            aenderung(einst);
            einst.Normalisieren();
            if (!Vorschau) ObsSpeicher.Speichern(einst);
            Geaendert?.Invoke();
            if (anwenden) Anwenden();
        }

        public bool HatPasswort { get { return !string.IsNullOrEmpty(einst.passwortDpapi); } }
        public string DockToken { get { return einst.dockToken; } }
        public bool Verbunden { get { return Vorschau || Verbindung.Bereit; } }
        public bool Live { get { lock (sperre) return live; } }
        public bool Aufnahme { get { lock (sperre) return aufnahme; } }
        public bool StudioModus { get { lock (sperre) return studioModus; } }
        public string ProgrammSzene { get { lock (sperre) return programm; } }
        public string VorschauSzene { get { lock (sperre) return vorschau; } }
        public IEnumerable<string> SzenenListe { get { lock (sperre) return szenen.ToList(); } }
        /// <summary>Die letzte Antwort auf GetStreamStatus (Frame-Zähler für den Stream-Wächter).</summary>
        public Dictionary<string, object> StreamStatus { get { lock (sperre) return streamStatus; } }

        /// <summary>Zwischen zwei Abfragen läuft die Dauer mit der Uhr weiter.</summary>
        public TimeSpan StreamDauer
        {
            get { lock (sperre) return live ? streamDauer + (DateTime.UtcNow - streamStand) : TimeSpan.Zero; }
        }

        public TimeSpan AufnahmeDauer
        {
            get { lock (sperre) return !aufnahme ? TimeSpan.Zero : aufnahmePause ? aufnahmeDauer : aufnahmeDauer + (DateTime.UtcNow - aufnahmeStand); }
        }

        /// <summary>Der Name, unter dem OBS die geplante Szene führt (in irgendeiner Sprache), sonst der geplante.</summary>
        public string SzenenName(ObsSzene s)
        {
            lock (sperre) return s.Namen.FirstOrDefault(szenen.Contains) ?? s.Name;
        }

        public bool SzeneEingerichtet(ObsSzene s)
        {
            lock (sperre) return s.Namen.Any(szenen.Contains);
        }

        /// <summary>
        /// Wechselt zu einer geplanten Szene und liefert den Text für die Meldung. Von Hand geht es im
        /// Studio-Modus auf Wunsch nur in die Vorschau, automatisch immer auf Sendung.
        /// </summary>
        public async Task<string> SzeneWechseln(string id, bool automatisch)
        {
            ObsSzene s = ObsPlan.SzeneMitId(id ?? "");
            if (s == null) throw new InvalidOperationException(Sprache.T("Unbekannte Szene"));
            // Without OBS the scene list is empty; the missing link comes first, not a missing scene.
            if (!Verbunden) throw new InvalidOperationException(Sprache.T("Nicht mit OBS verbunden"));
            if (!SzeneEingerichtet(s)) throw new InvalidOperationException(Sprache.T("Szene „{0}“ fehlt in OBS – zuerst „In OBS einrichten“", s.Name));
            string name = SzenenName(s);
            if (Vorschau)
            {
                SzeneMelden(name);
                return Sprache.T("Szene: {0}", name);
            }
            var daten = new Dictionary<string, object> { { "sceneName", name } };
            if (!automatisch && einst.studioVorschau && StudioModus)
            {
                await Verbindung.Anfrage("SetCurrentPreviewScene", daten);
                return Sprache.T("Vorschau: {0}", name);
            }
            UebergangEinst u = st.Aktuell.uebergang;
            // The overlay covers the picture, the scene switches halfway through and the picture is
            // revealed again, also when the switch fails.
            bool decken = u.aktiv && Lizenz.UebergangFrei && name != ProgrammSzene;
            if (decken)
            {
                Uebergang("zudecken", u.dauerMs, name);
                await Task.Delay(u.dauerMs / 2);
            }
            try { await Verbindung.Anfrage("SetCurrentProgramScene", daten); }
            finally { if (decken) Uebergang("aufdecken", u.dauerMs, name); }
            return Sprache.T("Szene: {0}", name);
        }

        private static void Uebergang(string aktion, int dauerMs, string text)
        {
            Zentrale.Senden("uebergang", new Dictionary<string, object> { { "aktion", aktion }, { "dauerMs", dauerMs }, { "text", text } });
        }

        /// <summary>Lädt jede GlowCast-Browserquelle in OBS ohne Cache neu; liefert die Anzahl.</summary>
        public async Task<int> AlleNeuLaden()
        {
            if (Vorschau) return ObsPlan.Quellen.Length;
            int n = 0;
            var antwort = await Verbindung.Anfrage("GetInputList", new Dictionary<string, object> { { "inputKind", ObsPlan.BrowserArt } });
            foreach (string name in Liste(antwort, "inputs").Select(x => Json.Str(x, "inputName")))
            {
                if (!ObsPlan.Quellen.Any(q => q.Namen.Contains(name))) continue;
                await Verbindung.Anfrage("PressInputPropertiesButton", new Dictionary<string, object> { { "inputName", name }, { "propertyName", "refreshnocache" } });
                n++;
            }
            return n;
        }

        /// <summary>
        /// Plant die Ein-Klick-Einrichtung gegen den Stand in OBS: fehlende Szenen, abweichende und
        /// fehlende Browserquellen, fehlende Elemente in den Szenen. Geändert wird noch nichts.
        /// </summary>
        public async Task<ObsEinrichtung> Planen()
        {
            // Sources and scene items are sized to the OBS canvas, like the exported collection.
            // Asking OBS first also stops the preview, which has no connection and no server.
            var video = await Verbindung.Anfrage("GetVideoSettings");
            var e = new ObsEinrichtung { obs = Verbindung, basis = st.Server.Adresse };
            e.breite = (int)(Json.Zahl(Json.Hole(video, "baseWidth")) ?? e.breite);
            e.hoehe = (int)(Json.Zahl(Json.Hole(video, "baseHeight")) ?? e.hoehe);
            var vorhandeneSzenen = Liste(await Verbindung.Anfrage("GetSceneList"), "scenes").Select(x => Json.Str(x, "sceneName")).ToList();
            var eingaenge = Liste(await Verbindung.Anfrage("GetInputList"), "inputs");

            foreach (ObsQuelle q in ObsPlan.Quellen)
            {
                var ein = eingaenge.FirstOrDefault(x => q.Namen.Contains(Json.Str(x, "inputName")));
                // In OBS a scene is a source too, so a scene of that name blocks the source as well.
                string belegt = ein != null ? Json.Str(ein, "inputName") : vorhandeneSzenen.FirstOrDefault(q.Namen.Contains);
                if (belegt == null) continue;
                e.quellenNamen[q] = belegt;
                if (ein == null || (Json.Str(ein, "unversionedInputKind") ?? Json.Str(ein, "inputKind")) != ObsPlan.BrowserArt)
                {
                    e.gesperrteQuellen.Add(belegt);
                    e.Hinweise.Add(Sprache.T("Übersprungen: „{0}“ gibt es schon, aber nicht als Browser-Quelle. Bitte in OBS umbenennen.", belegt));
                    continue;
                }
                e.vorhandeneQuellen.Add(belegt);
                var ist = Json.Hole(await Verbindung.Anfrage("GetInputSettings", new Dictionary<string, object> { { "inputName", belegt } }), "inputSettings") as Dictionary<string, object>;
                var abweichend = ObsPlan.Abweichungen(ist, Streamlabs.Einstellungen(q, e.basis, e.breite, e.hoehe));
                if (abweichend.Count == 0) continue;
                e.aktualisieren.Add(q);
                e.Aenderungen.Add(Sprache.T("Quelle aktualisieren: {0} ({1})", belegt, ObsPlan.SchluesselText(abweichend)));
            }

            // A source missing in OBS is created in the first scene that needs it and shared by
            // the later ones.
            var angelegt = new HashSet<ObsQuelle>();
            foreach (ObsSzene s in ObsPlan.Szenen)
            {
                string name = s.Namen.FirstOrDefault(vorhandeneSzenen.Contains);
                var drin = new List<string>();
                if (name == null)
                {
                    name = s.Name;
                    if (eingaenge.Any(x => Json.Str(x, "inputName") == name))
                    {
                        e.Hinweise.Add(Sprache.T("Übersprungen: Szene „{0}“ – der Name ist schon von einer Quelle belegt.", name));
                        continue;
                    }
                    e.neueSzenen.Add(name);
                    e.Aenderungen.Add(Sprache.T("Szene anlegen: {0}", name));
                }
                else drin = Liste(await Verbindung.Anfrage("GetSceneItemList", new Dictionary<string, object> { { "sceneName", name } }), "sceneItems").Select(x => Json.Str(x, "sourceName")).ToList();
                foreach (ObsQuelle q in s.Quellen)
                {
                    string qn = e.QuelleName(q);
                    if (e.gesperrteQuellen.Contains(qn) || drin.Contains(qn)) continue;
                    e.neueElemente.Add(new KeyValuePair<string, ObsQuelle>(name, q));
                    if (e.vorhandeneQuellen.Contains(qn) || !angelegt.Add(q))
                        e.Aenderungen.Add(Sprache.T("Gemeinsame Quelle einfügen: {0} → {1}", qn, name));
                    else
                        e.Aenderungen.Add(Sprache.T("Browser-Quelle anlegen: {0} in {1} ({2})", qn, name,
                            e.breite + " × " + e.hoehe + (q.Ton ? ", " + Sprache.T("Ton im OBS-Mixer") : "")));
                }
            }
            return e;
        }

        // ---------------------------------------------------------------- Stand aus OBS

        /// <summary>Nach dem Identify (im Thread-Pool): Studio-Modus und Szenen holen, Abfrage starten.</summary>
        private void Angemeldet()
        {
            TaktSetzen(true);
            bool modus = Json.Hole(Verbindung.Anfrage("GetStudioModeEnabled").Result, "studioModeEnabled") as bool? ?? false;
            lock (sperre) studioModus = modus;
            SzenenHolen().Wait();
        }

        /// <summary>Die Verbindung ist weg: nichts vom alten Stand bleibt stehen.</summary>
        private void Zuruecksetzen()
        {
            TaktSetzen(false);
            lock (sperre)
            {
                live = aufnahme = aufnahmePause = studioModus = false;
                programm = vorschau = null;
                szenen = new List<string>();
                streamStatus = null;
                letzterTakt = null;
            }
            SzeneGewechselt?.Invoke(null);
            Geaendert?.Invoke();
        }

        /// <summary>
        /// Szenenliste, Programm- und Vorschauszene neu aus OBS. Die Programmszene wird gemeldet,
        /// sobald sie sich ändert, nach einer (Neu-)Verbindung also immer.
        /// </summary>
        private async Task SzenenHolen()
        {
            var antwort = await Verbindung.Anfrage("GetSceneList");
            string neu = Json.Str(antwort, "currentProgramSceneName"), alt;
            lock (sperre)
            {
                // OBS lists the scenes from the bottom up; reversed they read as in its scene dock.
                szenen = Liste(antwort, "scenes").Select(x => Json.Str(x, "sceneName")).Reverse().ToList();
                vorschau = Json.Str(antwort, "currentPreviewSceneName");
                alt = programm;
            }
            if (neu != alt) SzeneMelden(neu);
            else Geaendert?.Invoke();
        }

        private void SzeneMelden(string name)
        {
            lock (sperre) programm = name;
            SzeneGewechselt?.Invoke(name);
            Geaendert?.Invoke();
        }

        /// <summary>
        /// OBS-Ereignisse. Sie kommen in der Empfangsschleife an, deshalb wartet hier nichts auf eine
        /// Antwort von OBS; Anfragen und die Automatik laufen nebenher.
        /// </summary>
        private void Ereignis(string typ, Dictionary<string, object> d)
        {
            string zustand = Json.Str(d, "outputState");
            switch (typ)
            {
                case "CurrentProgramSceneChanged":
                    SzeneMelden(Json.Str(d, "sceneName"));
                    return;
                case "CurrentPreviewSceneChanged":
                    lock (sperre) vorschau = Json.Str(d, "sceneName");
                    break;
                case "StudioModeStateChanged":
                    lock (sperre)
                    {
                        studioModus = Json.Hole(d, "studioModeEnabled") as bool? ?? false;
                        if (!studioModus) vorschau = null;
                    }
                    break;
                case "SceneListChanged":
                case "SceneCreated":
                case "SceneRemoved":
                case "SceneNameChanged":
                    Nebenher(SzenenHolen());
                    return;
                case "StreamStateChanged":
                    lock (sperre)
                    {
                        live = Json.Hole(d, "outputActive") as bool? ?? false;
                        if (zustand == "OBS_WEBSOCKET_OUTPUT_STARTED") { streamDauer = TimeSpan.Zero; streamStand = DateTime.UtcNow; }
                    }
                    // Only the start event counts, so a stream already running when GlowCast
                    // connects starts no session.
                    if (zustand == "OBS_WEBSOCKET_OUTPUT_STARTED") Nebenher(Task.Run(() => StreamGestartet()));
                    else if (zustand == "OBS_WEBSOCKET_OUTPUT_STOPPED") Nebenher(Task.Run(() => StreamBeendet()));
                    break;
                case "RecordStateChanged":
                    lock (sperre)
                    {
                        aufnahme = Json.Hole(d, "outputActive") as bool? ?? false;
                        aufnahmePause = zustand == "OBS_WEBSOCKET_OUTPUT_PAUSED";
                        if (zustand == "OBS_WEBSOCKET_OUTPUT_STARTED") { aufnahmeDauer = TimeSpan.Zero; aufnahmeStand = DateTime.UtcNow; }
                    }
                    break;
                case "ExitStarted":
                    // OBS is being closed on purpose: the link goes off with that reason instead of
                    // retrying, and the next Starten or change of the settings connects again.
                    lock (sperre) sig = null;
                    Task.Run(() => Verbindung.Aus(new Satz("OBS wird beendet")));
                    return;
                default:
                    return;
            }
            Geaendert?.Invoke();
        }

        private void TaktSetzen(bool an)
        {
            lock (sperre)
            {
                if (takt != null) { takt.Dispose(); takt = null; }
                if (an) takt = new Timer(_ => Takt(), null, 0, 1000);
            }
        }

        /// <summary>Jede Sekunde: Stream- und Aufnahmestatus, dann der Countdown der Automatik.</summary>
        private async void Takt()
        {
            // A tick still waiting for OBS makes the next one skip instead of piling up.
            if (Interlocked.Exchange(ref taktLaeuft, 1) == 1) return;
            try
            {
                var s = await Verbindung.Anfrage("GetStreamStatus");
                var r = await Verbindung.Anfrage("GetRecordStatus");
                bool geaendert;
                lock (sperre)
                {
                    bool l = Json.Hole(s, "outputActive") as bool? ?? false, a = Json.Hole(r, "outputActive") as bool? ?? false;
                    geaendert = l != live || a != aufnahme;
                    live = l;
                    aufnahme = a;
                    aufnahmePause = Json.Hole(r, "outputPaused") as bool? ?? false;
                    streamStatus = s;
                    streamDauer = TimeSpan.FromMilliseconds(Json.Zahl(Json.Hole(s, "outputDuration")) ?? 0);
                    aufnahmeDauer = TimeSpan.FromMilliseconds(Json.Zahl(Json.Hole(r, "outputDuration")) ?? 0);
                    streamStand = aufnahmeStand = DateTime.UtcNow;
                }
                if (geaendert) Geaendert?.Invoke();
                Countdown();
            }
            catch (Exception) { }   // a lost link is reported through Getrennt
            finally { Interlocked.Exchange(ref taktLaeuft, 0); }
        }

        // ---------------------------------------------------------------- Automatik

        /// <summary>Ist der Countdown seit dem letzten Takt abgelaufen und läuft die Start-Szene, geht es ins Spiel.</summary>
        private void Countdown()
        {
            DateTimeOffset jetzt = DateTimeOffset.Now, ziel;
            DateTimeOffset? vorher;
            lock (sperre) { vorher = letzterTakt; letzterTakt = jetzt; }
            // Only a target passed between two ticks counts, so an old target fires nothing after
            // a (re)connect.
            if (einst.automatikCountdown && vorher.HasValue && ObsPlan.SzeneMitId("start").Namen.Contains(ProgrammSzene)
                && DateTimeOffset.TryParse(st.Aktuell.countdownZiel, CultureInfo.InvariantCulture, DateTimeStyles.None, out ziel)
                && ziel > vorher.Value && ziel <= jetzt)
                Nebenher(SzeneWechseln("ingame", true));
        }

        /// <summary>Neue Sitzung zum Streamstart, außer es wurde in den letzten 15 Minuten schon eine begonnen.</summary>
        private void StreamGestartet()
        {
            if (!einst.automatikSitzung) return;
            DateTimeOffset? start = Zentrale.Sitzung.Start;
            if (start.HasValue && DateTimeOffset.Now - start.Value < TimeSpan.FromMinutes(15))
            {
                Protokoll.Schreibe("OBS: " + Sprache.T("Stream gestartet – Sitzung lief bereits"));
                return;
            }
            Zentrale.Sitzung.Neu();
            Protokoll.Schreibe("OBS: " + Sprache.T("Stream gestartet – neue Sitzung"));
        }

        /// <summary>Zum Streamende ist der Tag zu Ende, auf Wunsch mit der Ende-Szene.</summary>
        private void StreamBeendet()
        {
            if (einst.automatikSitzung) Zentrale.Sitzung.Beendet();
            if (einst.automatikEndeSzene) Nebenher(SzeneWechseln("ende", true));
        }

        // ---------------------------------------------------------------- Hilfen

        private static List<Dictionary<string, object>> Liste(Dictionary<string, object> d, string feld)
        {
            return (Json.Hole(d, feld) as IEnumerable ?? new object[0]).OfType<Dictionary<string, object>>().ToList();
        }

        /// <summary>Fehler einer nebenher laufenden Aufgabe landen im Protokoll.</summary>
        private static void Nebenher(Task t)
        {
            t.ContinueWith(x => Protokoll.Schreibe("OBS: " + Anbindung.Kurz(x.Exception)), TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}

/*
 * Owns the current settings snapshot and keeps every service in step with it. The constructor
 * loads the settings from Speicher, or builds a sample set in memory in demo mode, and forwards
 * each platform client's change event to StatusGeaendert. Starten points the feature hooks at the
 * Aktuell getter and starts the web server, the platforms and OBS, and Beenden saves everything
 * and stops it again. Every change goes through Aendern, which copies, edits, normalizes and swaps
 * the snapshot under a lock, broadcasts it and schedules a delayed save. Plattformen then
 * reconnects only the clients whose signature string changed.
 */
using System;

namespace ElraVel
{
    /// <summary>Kern: Einstellungen, Webserver, echte Livedaten und die OBS-Steuerung.</summary>
    public class Steuerung
    {
        /// <summary>
        /// The current settings snapshot. Aendern replaces it with an edited copy and never changes
        /// it in place, and readers get it through Aktuell.
        /// </summary>
        private Einstellungen e;
        /// <summary>
        /// Created on first use by SpeicherTimerAnlegen as a one-shot timer. It serves both the 400
        /// ms delay after a change and the 5 s retry after a failed save; each Change call restarts
        /// the wait.
        /// </summary>
        private System.Threading.Timer speicherTimer;

        // Signaturen der zuletzt angewendeten Zugangsdaten, damit die Verbindungen
        // nur bei echten Änderungen neu aufgebaut werden.
        private string twitchSig,
            ytSig,
            kickSig,
            ttSig,
            slSig,
            seSig,
            kofiSig;

        /// <summary>"Studio-Vorschau": kein Webserver, keine Internetverbindungen, nichts wird auf der
        /// Festplatte gespeichert. Beim normalen Start immer false.</summary>
        public readonly bool Demo;

        public readonly Twitch Twitch = new Twitch();
        public readonly YouTube YouTube = new YouTube();
        public readonly Kick Kick = new Kick();
        public readonly TikFinity TikFinity = new TikFinity();
        public readonly StreamlabsSpenden StreamlabsSpenden = new StreamlabsSpenden();
        public readonly StreamElementsSpenden StreamElementsSpenden = new StreamElementsSpenden();
        public readonly KofiSpenden KofiSpenden = new KofiSpenden();
        public readonly TwitchEventSub TwitchEventSub = new TwitchEventSub();
        /// <summary>
        /// Null until Starten assigns it, so every use checks for null first.
        /// </summary>
        public Webserver Server;
        public ObsDienst Obs;

        /// <summary>Meldet eine Änderung — damit der Steuerer-Bildschirm sich aktualisieren kann.</summary>
        public event Action StatusGeaendert;

        /// <summary>Demo = "Studio-Vorschau" mit deutscher Sprache.</summary>
        public Steuerung(bool demo)
            : this(demo, "de") { }

        /// <summary>
        /// Guards reads of e and the copy-edit-swap in Aendern.
        /// </summary>
        private readonly object sperre = new object();

        // Gespeichert wird aus mehreren Threads (Zeitgeber, Beenden) — immer nur ein Lauf gleichzeitig.
        private readonly object speicherLauf = new object();

        /// <summary>
        /// In demo mode the settings are built in memory with sample channels. Otherwise they are
        /// loaded, and written back at once on a first start or after a restore. If that write
        /// fails, SpeichernJetzt schedules a retry in 5 s.
        /// </summary>
        public Steuerung(bool demo, string demoSprache)
        {
            Demo = demo;
            if (demo)
            {
                // The countdown target is set ten minutes after the current time.
                e = new Einstellungen
                {
                    countdownZiel = Json.Zeit(DateTimeOffset.Now.AddMinutes(10)),
                    farben = new Farben(),
                };
                e.plattformen.twitch.kanal = "streamername";
                e.plattformen.kick.aktiv = true;
                e.plattformen.kick.kanal = "streamername";
                e.socials.Add(new Social { plattform = "twitch", name = "streamername" });
                e.socials.Add(new Social { plattform = "tiktok", name = "streamername" });
                e.SpracheSetzen(demoSprache);
                e.Normalisieren();
            }
            else
            {
                e = Speicher.Laden();
                if (Speicher.Erststart || Speicher.Wiederhergestellt)
                    SpeichernJetzt();
            }
            Sprache.Aktuell = e.sprache;

            // A single delegate, reused for every client, so any client change raises
            // StatusGeaendert.
            Action melden = () => StatusGeaendert?.Invoke();
            Twitch.Geaendert += melden;
            YouTube.Geaendert += melden;
            Kick.Geaendert += melden;
            TikFinity.Geaendert += melden;
            StreamlabsSpenden.Geaendert += melden;
            StreamElementsSpenden.Geaendert += melden;
            KofiSpenden.Geaendert += melden;
            // The flag is updated before melden runs, so listeners already see the new alert
            // source.
            TwitchEventSub.Geaendert += () =>
            {
                // Ist EventSub abonniert, kommen die Twitch-Alerts von dort.
                Twitch.AlertsUeberEventSub = TwitchEventSub.Abonniert;
                melden();
            };

            if (!demo)
            {
                TwitchKonto.Konto.Laden();
                TwitchKonto.Konto.Geaendert += TwitchKontoGeaendert;
                // Der angemeldete Kanal füllt leere Kanalfelder in den Einstellungen.
                Einstellungen.KontoAnzeigename = () => TwitchKonto.Verfuegbar && TwitchKonto.Konto.Angemeldet
                    ? TwitchKonto.Konto.Anzeigename
                    : null;
                // Both hooks return null unless the account feature is available and signed in.
                Einstellungen.KontoLogin = () => TwitchKonto.Verfuegbar && TwitchKonto.Konto.Angemeldet
                    ? TwitchKonto.Konto.Login
                    : null;
            }

            // Created in demo mode too, with the demo flag, so LizenzGeaendert and Beenden can
            // call it without a null check.
            Obs = new ObsDienst(this, demo);
            Obs.Geaendert += melden;

            Lizenz.Geaendert += LizenzGeaendert;
        }

        /// <summary>
        /// Runs on each license change. In demo mode it only broadcasts and updates the GhostHud.
        /// Otherwise it also resets all seven signatures. The Twitch and donation signatures
        /// contain no license state, so only this reset makes Plattformen evaluate them again.
        /// </summary>
        private void LizenzGeaendert()
        {
            // Der Lizenzstand steckt in den öffentlichen Einstellungen — alle offenen Overlays
            // bekommen die frische Fassung per SSE.
            if (Server != null)
                Server.Verteilen("einstellungen", Aktuell.Oeffentlich());

            GhostHud.Anwenden();

            // Im Demo-Modus bleibt es beim Vorschaubild: keine Webquelle, keine Plattformen.
            if (Demo)
                return;

            AudioPegel.Anwenden();
            Untertitel.Anwenden();
            // Die Sperre im Steuerer (Starten/Beenden je nach Premium) lebt in Plattformen(), deshalb
            // nach dem Lizenz-Weiterleiten immer neu auswerten.
            twitchSig = ytSig = kickSig = ttSig = slSig = seSig = kofiSig = null;
            Plattformen();
            Obs.Anwenden();
            StatusGeaendert?.Invoke();
        }

        /// <summary>
        /// Returns at once in demo mode. EventSub is only started from Aus or Fehler, so a session
        /// that is already running is not restarted. When signed out, EventSub is stopped with a
        /// reason, and alerts no longer come from EventSub.
        /// </summary>
        private void TwitchKontoGeaendert()
        {
            if (Demo)
                return;
            // Der angemeldete Kanal füllt Leerstellen in den Plattform-Kanaleinstellungen
            // (Kanalaufloesung) — nach An- und Abmeldung muessen alle Sichtungen neu ziehen.
            if (Server != null)
                Server.Verteilen("einstellungen", Aktuell.Oeffentlich());
            if (TwitchKonto.Verfuegbar && TwitchKonto.Konto.Angemeldet)
            {
                if (TwitchEventSub.Zustand == Zustand.Aus || TwitchEventSub.Zustand == Zustand.Fehler)
                    TwitchEventSub.Starten();
            }
            else
            {
                TwitchEventSub.Aus(
                    TwitchKonto.Verfuegbar ? new Satz("nicht angemeldet") : new Satz("aus")
                );
                Twitch.AlertsUeberEventSub = false;
            }
        }

        /// <summary>Alle Einstellungen, immer gezogen — liegt die Sperre gerade, warten wir kurz statt
        /// einen ungültigen Zustand (null oder aus einer Teilmischung) herauszugeben.</summary>
        public Einstellungen Aktuell
        {
            // Returns the current reference under the lock. A snapshot read earlier is never
            // changed by a later Aendern call, because Aendern swaps in a new object.
            get
            {
                lock (sperre)
                    return e;
            }
        }

        /// <summary>Alles starten: Webserver, Plattformen, OBS.</summary>
        public void Starten()
        {
            // Datenstände vorher laden.
            Zentrale.Sitzung.Laden();

            // Die Features sind an den jeweiligen Dienst verdrahtet — damit sie den jeweils aktuellen
            // Einstellungs-Satz schon auf der ersten Runde bekommen, nicht erst nach dem Start.
            Aktionen.Einst = () => Aktuell;
            // The delegate reads Aktuell on every call, so each feature sees the newest snapshot
            // instead of the one present at start.
            System.Func<Einstellungen> einst = () => Aktuell;
            Sprachausgabe.Einst = einst;
            Werbung.Einst = einst;
            Shoutout.Einst = einst;
            Subathon.Einst = einst;
            AlertRegie.Einst = GhostHud.Einst = () => Aktuell;
            StreamLevel.Einst = einst;
            Tauziehen.Einst = einst;
            DesignWahl.Einst = einst;
            // DesignWahl gets its hooks before Anbinden runs. The features below follow the same
            // order: Einst is set before Laden or Anbinden.
            DesignWahl.Aendern = Aendern;
            DesignWahl.Anbinden();
            StreamLevel.Laden();
            RaidWillkommen.Einst = einst;
            Legacy.Einst = einst;
            Momente.Einst = einst;
            StreamStory.Einst = einst;
            Quests.Einst = einst;
            Momente.Obs = () => Obs;
            Quests.Laden();
            StreamStory.Laden();
            Momente.Laden();
            Legacy.Laden();
            Momente.Anbinden();
            Legacy.Anbinden();
            Spiele.Einst = StreamBattle.Einst = () => Aktuell;
            Spiele.Anbinden();
            EventBingo.Laden();
            Zeitkapsel.Laden();
            PixelWand.Laden();
            StreamWelt.Laden();
            Subathon.Laden();
            Bestenliste.Laden();
            // Die Twitch-Zone antwortet nur, wenn der Stream an ist und sie selbst es zugelassen hat.
            TwitchErweiterung.Einst = () => Aktuell;
            // Counts as live if OBS reports live or the statistics see Twitch live.
            TwitchErweiterung.Live = () => Obs != null && Obs.Live || Statistik.TwitchLive;
            // The server reads settings through the getter, and Zentrale gets the instance before
            // the server starts.
            Server = new Webserver(() => Aktuell);
            Zentrale.Server = Server;
            Server.Starten();
            // Meldet sich eine Webquelle aus OBS, ist der Einstiegsschritt "Overlays" erledigt.
            Webserver.ObsQuelleVerbunden += () =>
            {
                // Written only once, so later OBS connections cause no further change or save.
                if (!Aktuell.einstieg.overlays)
                    Aendern(x => x.einstieg.overlays = true);
            };
            Zentrale.Hype.Start();
            // On the first call all signatures are null, so every platform gets either Starten or
            // Aus with a reason.
            Plattformen();
            ObsSteuerpult.St = this;
            Obs.Starten();
            StreamWache.Obs = () => Obs;
            StreamWache.Starten();
            GhostHud.Obs = () => Obs;
            GhostHud.Starten();
            AudioPegel.Einst = () => Aktuell;
            AudioPegel.Obs = () => Obs;
            AudioPegel.Starten();
            Spielwelt.Einst = Spielfarben.Einst = () => Aktuell;
            Spielwelt.Aendern = Aendern;
            Spielfarben.Obs = () => Obs;
            Spielwelt.Starten();
            Spielfarben.Starten();
            Untertitel.Einst = () => Aktuell;
            Untertitel.Anwenden();
            // Anmeldestand einmal auswerten: EventSub starten oder abschalten.
            TwitchKontoGeaendert();
            Statistik.Starten();
            Aktualisierung.Starten();
            Werbung.Starten();
            StatusGeaendert?.Invoke();
        }

        /// <summary>Alles sauber beenden: letzte Änderungen sichern, Plattformen trennen, OBS freigeben.</summary>
        public void Beenden()
        {
            // Settings are saved first, before any service is stopped.
            SpeichernJetzt();
            Zentrale.Sitzung.Speichern();
            Twitch.Stoppen();
            YouTube.Stoppen();
            Kick.Stoppen();
            TikFinity.Stoppen();
            Obs.Beenden();
            Musik.Setzen(false);
            TwitchErweiterung.Setzen(false);
            StreamlabsSpenden.Stoppen();
            StreamElementsSpenden.Stoppen();
            KofiSpenden.Stoppen();
            TwitchEventSub.Stoppen();
            Twitch.AlertsUeberEventSub = false;
            Aktualisierung.Stoppen();
            Spielwelt.Stoppen();
            Spielfarben.Stoppen();
            Untertitel.Stoppen();
            Werbung.Stoppen();
            // Stored feature data (leaderboard, quests, legacy) is written before statistics and
            // the server stop.
            Bestenliste.Speichern();
            StreamWache.Stoppen();
            Quests.Speichern();
            Legacy.Speichern();
            Statistik.Stoppen();
            Zentrale.Hype.Stop();
            // The server is shut down last. It can still be null if Starten never ran.
            if (Server != null)
                Server.Beenden();
        }

        /// <summary>Änderung anwenden. Sie wird zeitverzögert gesichert und sofort per
        /// Server-Sent-Event an die Overlays verteilt.</summary>
        public void Aendern(Action<Einstellungen> aenderung)
        {
            Einstellungen neu;
            // Copy, edit, normalize, swap. If aenderung throws, the copy is discarded and e stays
            // as it was.
            lock (sperre)
            {
                neu = e.Kopie();
                aenderung(neu);
                neu.Normalisieren();
                e = neu;
            }
            // Broadcast and reapply happen outside the lock, using the local snapshot.
            Sprache.Aktuell = neu.sprache;
            if (Server != null)
                Server.Verteilen(
                    "einstellungen",
                    neu.Oeffentlich()
                ); // live an alle offenen Overlays
            GhostHud.Anwenden();
            if (!Demo)
            {
                // Quests, audio levels and subtitles react to settings only outside demo mode.
                Quests.Neu();
                AudioPegel.Anwenden();
                Untertitel.Anwenden();
            }
            SpeicherTimerAnlegen();
            // A one-shot save after 400 ms. Each further call restarts the wait, so a burst of
            // changes within 400 ms leads to a single save.
            speicherTimer.Change(400, -1);
            if (!Demo)
                Plattformen();
        }

        private void SpeicherTimerAnlegen()
        {
            // Created stopped (Infinite), so nothing fires until Change is called.
            if (speicherTimer == null)
                speicherTimer = new System.Threading.Timer(
                    _ => SpeichernJetzt(),
                    null,
                    System.Threading.Timeout.Infinite,
                    System.Threading.Timeout.Infinite
                );
        }

        /// <summary>Einstellungen sofort sichern. Gibt zurück, ob die Datei geschrieben werden konnte.</summary>
        public bool SpeichernJetzt()
        {
            bool gut;
            // The timer and Beenden may save at the same time; the lock keeps it to one write at a
            // time. Aktuell is read inside the lock, so the newest snapshot is written.
            lock (speicherLauf)
                gut = Speicher.Speichern(Aktuell);
            if (!gut)
            {
                // Fehlgeschlagen — in 5 Sekunden erneut versuchen.
                SpeicherTimerAnlegen();
                // The retry replaces any pending 400 ms save. Since the timer calls this method
                // again, repeated failures retry every 5 s.
                speicherTimer.Change(5000, -1);
            }
            return gut;
        }

        /// <summary>Sprache wechseln: wird wie jede Änderung gesichert und verteilt.</summary>
        public void SpracheSetzen(string sprache) => Aendern(x => x.SpracheSetzen(sprache));

        /// <summary>
        /// Each platform gets a signature of exactly the inputs that matter to its connection.
        /// Example: Twitch active with channel " Foo " gives "True|foo". Changing the channel to
        /// "foo" gives the same signature, so nothing reconnects.
        /// </summary>
        private void Plattformen()
        {
            Plattformen plattformen = Aktuell.plattformen;
            // Nur bei echt geänderten Zugangsdaten verbinden — sonst reißt jede andere Änderung
            // die Verbindungen ab.

            string sig =
                plattformen.twitch.aktiv + "|" + (plattformen.twitch.kanal ?? "").Trim().ToLowerInvariant();
            if (sig != twitchSig)
            {
                twitchSig = sig;
                Twitch.Kanal = plattformen.twitch.kanal;
                if (plattformen.twitch.aktiv && !string.IsNullOrWhiteSpace(plattformen.twitch.kanal))
                    Twitch.Starten();
                else
                    Twitch.Aus(
                        plattformen.twitch.aktiv ? new Satz("Kanal fehlt") : new Satz("aus")
                    );
            }

            // Uses the video ID extracted from the input, so two inputs with the same ID do not
            // reconnect. The client still gets the raw value.
            sig =
                plattformen.youtube.aktiv
                + "|"
                + Lizenz.YouTubeFrei
                + "|"
                + (plattformen.youtube.apiSchluessel ?? "").Trim()
                + "|"
                + YouTube.VideoIdAus(plattformen.youtube.videoId);
            if (sig != ytSig)
            {
                ytSig = sig;
                YouTube.Schluessel = plattformen.youtube.apiSchluessel;
                YouTube.Video = plattformen.youtube.videoId;
                // The checks run in a fixed order: off, license, key, video ID. The first failing
                // check gives the status reason.
                if (!plattformen.youtube.aktiv)
                    YouTube.Aus(new Satz("aus"));
                else if (!Lizenz.YouTubeFrei)
                    YouTube.Aus(new Satz("nur mit Pro"));
                else if (string.IsNullOrWhiteSpace(plattformen.youtube.apiSchluessel))
                    YouTube.Aus(new Satz("API-Schlüssel fehlt"));
                else if (YouTube.VideoIdAus(plattformen.youtube.videoId) == "")
                    YouTube.Aus(new Satz("Video-ID fehlt"));
                else
                    YouTube.Starten();
            }

            // Includes the Kick license state, so a license change alone triggers a re-evaluation.
            sig =
                plattformen.kick.aktiv
                + "|"
                + Lizenz.KickFrei
                + "|"
                + (plattformen.kick.kanal ?? "").Trim().ToLowerInvariant();
            if (sig != kickSig)
            {
                kickSig = sig;
                Kick.Kanal = plattformen.kick.kanal;
                if (!plattformen.kick.aktiv)
                    Kick.Aus(new Satz("aus"));
                else if (!Lizenz.KickFrei)
                    Kick.Aus(new Satz("nur mit Pro"));
                else if (string.IsNullOrWhiteSpace(plattformen.kick.kanal))
                    Kick.Aus(new Satz("Kanal fehlt"));
                else
                    Kick.Starten();
            }

            // Musik und Twitch-Zone laufen nur mit Premium.
            Musik.Setzen(Aktuell.musik.aktiv && Lizenz.Premium);
            TwitchErweiterung.Setzen(Aktuell.twitchExt.aktiv && Lizenz.Premium);

            SpendenAnwenden();

            // TikFinity: Like-Schritt und Rohprotokoll gelten sofort; neu verbunden wird nur bei
            // geändertem Schalter oder geänderter Adresse.
            TikFinity.LikeSchritt = plattformen.tiktok.likeSchritt;
            TikFinity.RohProtokoll = plattformen.tiktok.rohProtokoll;
            // The address is not trimmed, so a whitespace-only edit also reconnects.
            sig = plattformen.tiktok.direkt + "|" + plattformen.tiktok.adresse;
            if (sig != ttSig)
            {
                ttSig = sig;
                TikFinity.Adresse = plattformen.tiktok.adresse;
                if (plattformen.tiktok.direkt)
                    TikFinity.Starten();
                else
                    TikFinity.Aus(new Satz("aus"));
            }
        }

        private void SpendenAnwenden()
        {
            SpendenEinst sp = Aktuell.spenden;
            // Signatures compare the stored encrypted values, so tokens are only decrypted when
            // they change.
            string sig = sp.streamlabsAktiv + "|" + sp.streamlabsTokenDpapi;
            if (sig != slSig)
            {
                slSig = sig;
                StreamlabsSpenden.Token = ObsSpeicher.Entschluesseln(sp.streamlabsTokenDpapi);
                if (!sp.streamlabsAktiv)
                    StreamlabsSpenden.Aus(new Satz("aus"));
                else if (string.IsNullOrEmpty(StreamlabsSpenden.Token))
                    StreamlabsSpenden.Aus(new Satz("Token fehlt"));
                else
                    StreamlabsSpenden.Starten();
            }

            sig = sp.streamelementsAktiv + "|" + sp.streamelementsTokenDpapi;
            if (sig != seSig)
            {
                seSig = sig;
                StreamElementsSpenden.Token = ObsSpeicher.Entschluesseln(sp.streamelementsTokenDpapi);
                if (!sp.streamelementsAktiv)
                    StreamElementsSpenden.Aus(new Satz("aus"));
                else if (string.IsNullOrEmpty(StreamElementsSpenden.Token))
                    StreamElementsSpenden.Aus(new Satz("Token fehlt"));
                else
                    StreamElementsSpenden.Starten();
            }

            // The verification token is checked before the key, so if both are missing the status
            // names the verification token.
            sig = sp.kofiAktiv + "|" + sp.kofiTokenDpapi + "|" + sp.kofiPruefwortDpapi;
            if (sig != kofiSig)
            {
                kofiSig = sig;
                KofiSpenden.Schluessel = ObsSpeicher.Entschluesseln(sp.kofiTokenDpapi);
                KofiSpenden.Pruefwort = ObsSpeicher.Entschluesseln(sp.kofiPruefwortDpapi);
                if (!sp.kofiAktiv)
                    KofiSpenden.Aus(new Satz("aus"));
                else if (string.IsNullOrEmpty(KofiSpenden.Pruefwort))
                    KofiSpenden.Aus(new Satz("Ko-fi-Verification-Token fehlt"));
                else if (string.IsNullOrEmpty(KofiSpenden.Schluessel))
                    KofiSpenden.Aus(new Satz("Schlüssel fehlt"));
                else
                    KofiSpenden.Starten();
            }
        }

        /// <summary>Eine einzelne Plattform wird neu verbunden.
        /// Andere Plattformen bleiben dabei unangetastet.</summary>
        public void TikFinityNeu()
        {
            // Clearing only this signature makes Plattformen re-evaluate TikFinity. The other
            // signatures still match.
            ttSig = null;
            Plattformen();
        }

        public void YouTubeNeu()
        {
            ytSig = null;
            Plattformen();
        }

        public void KickNeu()
        {
            // Kick first reconnects on its own. Clearing the signature then makes Plattformen call
            // Starten or Aus for the current settings.
            Kick.NeuVerbinden();
            kickSig = null;
            Plattformen();
        }
    }
}

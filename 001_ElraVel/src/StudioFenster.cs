/*
 * Builds the OBS page of the studio window and handles what its controls trigger: the connection
 * to OBS, scene buttons, reloading overlays, one-click setup or export of a scene collection,
 * automation switches, the transition card and the dock address. Host, port and switches write
 * straight into st.Obs.Einst. Password, dock token and reconnect go through st.Obs.Aendern, and
 * where the link must sign in again they are followed by st.Obs.Starten. Button actions run
 * through ObsAktion, which reports into obsMeldung via ObsMeldungZeigen and then redraws the
 * status. The shared text fields exist only after SeiteObs has built the Pro variant of the page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Net.Http;
using System.Web.Script.Serialization;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using Microsoft.Win32;

namespace ElraVel
{
    /// <summary>Das Hauptfenster: Einstellungen, Design, Aktionen, Vorschau.</summary>
    public partial class StudioFenster : Window
    {
        // ---------------------------------------------------------------- Seite OBS

        private const int OnbLetzter = 6;
        private const int BasicStreams = 3, DiagrammStreams = 20, TabelleStreams = 50;

        private StatusPunkt sObs;
        private TextBlock obsStatus, obsSzene, obsLive, obsMeldung, obsPasswortInfo;
        // Szenenknöpfe mit ihrer Szenen-Id.
        private readonly List<KeyValuePair<string, Button>> obsSzenenKnoepfe = new List<KeyValuePair<string, Button>>();
        /// <summary>
        /// Read-only box showing the current dock address. SeiteObs fills it and ObsDockNeu
        /// rewrites it after a new token.
        /// </summary>
        private TextBox obsDockFeld;
        /// <summary>
        /// Created on the first message and reused, so a later message restarts the same six-second
        /// clearing instead of adding a second timer.
        /// </summary>
        private DispatcherTimer obsMeldungTimer;
        private CancellationTokenSource clipAbbruch;
        private Action checkStarten;
        // Liste der Aktionen.
        private StackPanel aktionsListe;

        [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);

        [DllImport("user32.dll")]
        private static extern IntPtr CreateIconFromResourceEx(byte[] daten, int laenge, bool icon, int version,
            int cx, int cy, int flags);

        /// <summary>
        /// Central object; st.Obs, st.Server and st.Aktuell give this page the OBS link, the
        /// overlay server and the current settings.
        /// </summary>
        private readonly Steuerung st;
        private readonly string snapshot;
        private readonly string startReiter;
        private readonly Dictionary<string, FrameworkElement> seiten = new Dictionary<string, FrameworkElement>();
        private readonly Dictionary<string, RadioButton> reiterKnoepfe = new Dictionary<string, RadioButton>();
        private readonly ContentControl inhalt;

        // Symbol in der Statusleiste.
        private Forms.NotifyIcon tray;
        private bool beenden;
        public bool TrayHinweis;
        private int gruppe;

        // Live-Bereich im Kopf der Einstellungen: Server, Plattformen, Countdown, Hype, Ereignisse.
        private StatusPunkt sServer, sTwitch, sYouTube, sKick;
        private TextBlock twitchStatus, ytStatus, kickStatus, countdownInfo, hypeText, overlayZahl;
        private Border hypeBalken;
        private StackPanel letzteEreignisse;

        private readonly List<TextBox> adressFelder = new List<TextBox>();
        private TextBox zielZeit;
        private TextBlock sitzungInfo;
        private string aktuellerReiter;

        // Update-Hinweis: Seite „Update“ und kleiner Hinweis im Kopfbereich.
        private TextBlock updateStatus;
        private Button updateJetzt, kopfUpdate;
        private string gemeldetesUpdate;
        private TextBlock kopfSpeicher;

        // Tray-Menü.
        private Forms.ToolStripMenuItem trayOeffnen, trayBrowser, traySitzung, trayEnde;
        private CancellationTokenSource grafikAbbruch;
        private bool onboardingAn;
        private int onbSchritt;
        private TextBlock onbGespeichert;
        private Action onbAktualisieren;
        private DispatcherTimer onbTakt;

        // Streamlabs-Box im OBS-Reiter: Status, letzte Meldung, Statistik.
        private TextBlock streamlabsInfo, streamlabsMeldung;
        private StackPanel statLaufend, statVerlauf;
        /// <summary>
        /// Starts at the first entry of Statistik.Felder, so that list must hold at least one entry
        /// when the window is created.
        /// </summary>
        private string statFeld = Statistik.Felder[0];
        private DispatcherTimer statTakt;

        // ---------------------------------------------------------------- Studio-Texte

        private static List<KatalogText> katalog;
        private static Dictionary<string, string[]> katalogSeiten;

        // ---------------------------------------------------------------- TikFinity-Seite

        private TextBlock tikFinityStatus;
        private bool tikFinityVerdrahtet;

        // ---------------------------------------------------------------- Twitch (Seite)

        private StackPanel twitchKonto;
        private TextBlock twitchKontoStatus;
        // Hinweis zum Follow-Ereignis.
        private UIElement twitchFollowHinweis;
        // Laufende Geräteanmeldung bei Twitch.
        private DeviceAnmeldung twitchCode;
        private string twitchFehler;
        private CancellationTokenSource twitchWarten;

        private bool twitchVerdrahtet;

        // Offene Live-Anzeigen.
        private readonly List<Action> laufendeAnzeigen = new List<Action>();

        /// <summary>
        /// The token sits after '#', in the URL fragment, which browsers keep out of the HTTP
        /// request line. Because ObsDockNeu replaces the token, callers build the address anew each
        /// time instead of caching it.
        /// </summary>
        private string ObsDockUrl()
        {
            return Basis() + "dock.html#t=" + st.Obs.DockToken;
        }

        /// <summary>
        /// Builds the page from top to bottom as a stack of cards and sets the fields the other Obs
        /// methods use (obsStatus, obsSzene, obsLive, obsMeldung, obsPasswortInfo, obsDockFeld,
        /// obsSzenenKnoepfe). Controls are bound to the same ObsEinst object that is read here, so
        /// edits change the live settings at once.
        /// </summary>
        private UIElement SeiteObs()
        {
            var obs = st.Obs;
            ObsEinst einst = obs.Einst;
            StackPanel seite = Stapel();

            // Without the licence flag only one locked card is returned and none of the OBS fields
            // is set. ObsMeldungZeigen checks obsMeldung for null because of this.
            if (!Lizenz.ObsFrei)
            {
                seite.Children.Add(Karte(T("OBS-Anbindung"), null, PremiumSperre(T("Mit Pro spricht {0} direkt mit OBS Studio: Szenen und Quellen mit einem Klick einrichten, Szenen wechseln, Overlays neu laden, Live-Status anzeigen, Automatik beim Streamstart und -ende und ein Steuerpult als OBS-Dock. In Basic fügst du die Overlays über „Kopieren“ im Reiter „Overlays“ selbst in OBS ein.", new object[] { "GlowCast" })), true));
                return seite;
            }

            // Verbindung
            var verbindung = new StackPanel();
            verbindung.Children.Add(Leise(T("GlowCast spricht direkt mit OBS Studio (ab Version 28, WebSocket ist eingebaut): Szenen wechseln, Overlays neu laden, Live-Status anzeigen und alles mit einem Klick einrichten."), 12));
            verbindung.Children.Add(Anleitung(T("Einmalig in OBS:"), new[]
            {
                T("In OBS: Werkzeuge → WebSocket-Servereinstellungen."),
                T("„WebSocket-Server aktivieren“ anhaken (Port 4455 lassen) und „Authentifizierung aktivieren“ angehakt lassen."),
                T("„Verbindungsinformationen anzeigen“ → Passwort kopieren und hier einfügen. OK bzw. Übernehmen in OBS nicht vergessen.")
            }));
            verbindung.Children.Add(new Border { Height = 6 });
            verbindung.Children.Add(Schalter(T("Mit OBS verbinden"), einst.aktiv, v => einst.aktiv = v));

            // Typing changes einst.host in memory only. It is saved and used once ObsNeuVerbinden
            // or another Aendern call runs.
            TextBox hostFeld = Eingabe(einst.host, 100, v => einst.host = v);
            hostFeld.ToolTip = T("Normalerweise localhost (OBS auf diesem PC)");
            // Limited to 1 to 65535 in steps of 1, the range of TCP port numbers.
            Zahlfeld portFeld = NeuesZahlfeld(einst.port, 1, 65535, 1, v => einst.port = v);
            verbindung.Children.Add(Zeile2(Feld(T("Host"), hostFeld), Feld(T("Port"), portFeld)));

            // The box starts empty, because the stored password is kept only in encrypted form and
            // is never shown again.
            var pw = new PasswordBox();
            var pwTimer = Verzoegert(() => ObsPasswortSetzen(pw.Password));
            // Each key stops and restarts the delay timer, so ObsPasswortSetzen, which saves and
            // reconnects, runs once after typing pauses instead of on every character.
            pw.PasswordChanged += (s, e) => { pwTimer.Stop(); pwTimer.Start(); };
            var entfernen = new Button
            {
                Content = T("Entfernen"),
                Margin = new Thickness(8, 0, 0, 0),
                ToolTip = T("Gespeichertes Passwort löschen")
            };
            // Clears the box and stores the empty password straight away, which per
            // ObsPasswortSetzen removes the saved one.
            entfernen.Click += (s, e) => { pw.Password = ""; ObsPasswortSetzen(""); };
            var pwZeile = new DockPanel();
            // In a DockPanel the docked children must be added before the last child, which fills
            // the remaining width. Here that is the password box, and below it is the status text
            // and the dock address field.
            DockPanel.SetDock(entfernen, Dock.Right);
            pwZeile.Children.Add(entfernen);
            pwZeile.Children.Add(pw);
            verbindung.Children.Add(Feld(T("Passwort (aus OBS)"), pwZeile));

            // The negative top margin pulls this note up under the password field above it.
            obsPasswortInfo = Leise("", 11.5);
            obsPasswortInfo.Margin = new Thickness(0, -6, 0, 10);
            verbindung.Children.Add(obsPasswortInfo);

            var statusZeile = new DockPanel();
            var neuVerbinden = new Button { Content = T("Neu verbinden"), Margin = new Thickness(10, 0, 0, 0) };
            neuVerbinden.Click += (s, e) => ObsNeuVerbinden();
            DockPanel.SetDock(neuVerbinden, Dock.Right);
            obsStatus = StatusZeile();
            statusZeile.Children.Add(neuVerbinden);
            statusZeile.Children.Add(obsStatus);
            verbindung.Children.Add(statusZeile);
            verbindung.Children.Add(Leise(T("Das Passwort wird mit Windows-Verschlüsselung (DPAPI) nur für dein Benutzerkonto gespeichert und nie an Overlays oder ins Netz gegeben."), 11.5));
            seite.Children.Add(Karte(T("Verbindung zu OBS"), null, verbindung, false));

            // Steuerung
            var steuerung = new StackPanel();
            var statusLeiste = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            obsSzene = new TextBlock { FontSize = 13.5, Margin = new Thickness(0, 0, 22, 0), VerticalAlignment = VerticalAlignment.Center };
            obsLive = new TextBlock { FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center };
            statusLeiste.Children.Add(obsSzene);
            statusLeiste.Children.Add(obsLive);
            steuerung.Children.Add(statusLeiste);

            var knoepfe = new WrapPanel();
            var beschriftungen = new Dictionary<string, string>
            {
                { "start", T("Start-Szene") },
                { "pause", T("Pause-Szene") },
                { "ende", T("Ende-Szene") },
                { "ingame", T("Ingame-Szene") },
                { "justchatting", T("Just Chatting") },
                { "offline", T("Offline-Szene") }
            };
            // One button per planned scene. The label is looked up by id, so every id in
            // ObsPlan.Szenen must be one of the six keys above, or the Dictionary indexer throws
            // KeyNotFoundException.
            foreach (ObsSzene szene in ObsPlan.Szenen)
            {
                // Copied into a local so the click lambda keeps the id of this scene.
                string id = szene.Id;
                var knopf = new Button
                {
                    Content = beschriftungen[id],
                    MinWidth = 128,
                    Margin = new Thickness(0, 0, 8, 8),
                    ToolTip = T("Wechselt in OBS zu „{0}“", new object[] { obs.SzenenName(szene) })
                };
                knopf.Click += (s, e) => ObsAktion(knopf, () => ObsSzeneWechseln(id));
                // The id is kept with the button so the status update can find and enable or
                // disable each scene button.
                obsSzenenKnoepfe.Add(new KeyValuePair<string, Button>(id, knopf));
                knoepfe.Children.Add(knopf);
            }
            var neu = new Button
            {
                Content = T("Alle Overlays neu laden"),
                Margin = new Thickness(0, 0, 8, 8),
                ToolTip = T("Lädt jede GlowCast-Browserquelle in OBS neu (ohne Cache)")
            };
            // The method group fits Func<Task<string>>, so ObsAktion awaits it and shows its
            // returned text.
            neu.Click += (s, e) => ObsAktion(neu, ObsAllesNeuLaden);
            knoepfe.Children.Add(neu);
            steuerung.Children.Add(knoepfe);
            steuerung.Children.Add(Schalter(T("Im Studio-Modus nur in die Vorschau schalten"), einst.studioVorschau, v => einst.studioVorschau = v));
            obsMeldung = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, -4, 0, 0) };
            steuerung.Children.Add(obsMeldung);
            seite.Children.Add(Karte(T("Steuerung"), T("aktuelle Szene, Live- und Aufnahme-Status"), steuerung, false));

            // Ein-Klick-Einrichtung
            var einrichtung = new StackPanel();
            einrichtung.Children.Add(Leise(T("Legt in OBS die Szenen „GlowCast · Start“, „· Pause“, „· Ende“, „· Ingame“, „· Just Chatting“ und „· Offline“ mit passenden Browser-Quellen an (1920 × 1080, Alert-Töne im OBS-Mixer). Alerts, Hype-Meter, Shoutout, Werbepause und der Übergang sind gemeinsam genutzte Quellen in den Szenen. Vorhandenes wird erkannt und nur aktualisiert, deine eigenen Szenen und Quellen bleiben unberührt. Vorher siehst du die Liste der Änderungen."), 12));
            var einrichtKnoepfe = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            var einrichten = new Button
            {
                Content = T("In OBS einrichten"),
                Style = (Style)Resources["Primaer"],
                Margin = new Thickness(0, 0, 10, 8)
            };
            einrichten.Click += (s, e) => ObsEinrichten(einrichten);
            var exportieren = new Button
            {
                Content = T("Szenen-Sammlung exportieren …"),
                Margin = new Thickness(0, 0, 10, 8),
                ToolTip = T("Ohne WebSocket: Datei für OBS → Szenen-Sammlung → Importieren")
            };
            exportieren.Click += (s, e) => ObsExportieren();
            einrichtKnoepfe.Children.Add(einrichten);
            einrichtKnoepfe.Children.Add(exportieren);
            einrichtung.Children.Add(einrichtKnoepfe);
            // The scene name comes from obs.SzenenName, so the hint shows the name the link
            // actually uses for the ingame scene.
            einrichtung.Children.Add(Hinweis(T("In „{0}“ deine Spielaufnahme und Webcam hinzufügen und in der Quellenliste ganz nach unten ziehen, damit die Overlays darüber liegen.", new object[] { obs.SzenenName(ObsPlan.SzeneMitId("ingame")) })));
            einrichtung.Children.Add(Anleitung(T("Ohne WebSocket (Datei-Import):"), new[]
            {
                T("„Szenen-Sammlung exportieren …“ klicken und die Datei speichern."),
                T("In OBS: Szenen-Sammlung → Importieren → bei „Pfad der Sammlung“ die Datei wählen → Importieren."),
                T("Szenen-Sammlung → „GlowCast“ auswählen. Die Sammlung ist für eine Leinwand von 1920 × 1080 ausgelegt.")
            }));
            seite.Children.Add(Karte(T("Ein-Klick-Einrichtung"), null, einrichtung, false));
            seite.Children.Add(KarteStreamlabs());

            // Automatik
            var automatik = new StackPanel();
            // These three switches only set flags in ObsEinst. Whatever acts on stream start,
            // stream end or the countdown reads them from there.
            automatik.Children.Add(Schalter(T("Stream startet in OBS → neue Sitzung in GlowCast („Stream gestartet“)"), einst.automatikSitzung, v => einst.automatikSitzung = v));
            automatik.Children.Add(Schalter(T("Stream endet → zur Ende-Szene wechseln"), einst.automatikEndeSzene, v => einst.automatikEndeSzene = v));
            automatik.Children.Add(Schalter(T("Countdown abgelaufen (auf der Start-Szene) → zur Ingame-Szene wechseln"), einst.automatikCountdown, v => einst.automatikCountdown = v));
            automatik.Children.Add(Leise(T("Hast du kurz vor dem Streamstart (bis 15 Minuten) selbst „Stream gestartet“ gedrückt, bleibt diese Sitzung erhalten. Startet GlowCast neu, während der Stream schon läuft, beginnt keine neue Sitzung."), 11.5));
            seite.Children.Add(Karte(T("Automatik"), null, automatik, false));
            seite.Children.Add(KarteUebergang());

            // OBS-Dock
            var dock = new StackPanel();
            dock.Children.Add(Leise(T("Ein kompaktes Steuerpult direkt in OBS: Szenen, Test-Alerts, Chat leeren, Hype-Stoß, Design, Countdown und „Stream gestartet“."), 12));
            var dockZeile = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            var kopieren = new Button
            {
                Content = T("Kopieren"),
                Style = (Style)Resources["Primaer"],
                Margin = new Thickness(8, 0, 0, 0),
                MinWidth = 92
            };
            var neueAdresse = new Button
            {
                Content = T("Neue Adresse"),
                Margin = new Thickness(8, 0, 0, 0),
                ToolTip = T("Erzeugt einen neuen Dock-Schlüssel. Die alte Dock-Adresse funktioniert danach nicht mehr.")
            };
            // Filled once here. ObsDockNeu sets the text again after the token changes.
            obsDockFeld = new TextBox
            {
                IsReadOnly = true,
                Text = ObsDockUrl(),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Builds the address at click time instead of copying the box text, so the clipboard
            // always gets the current token.
            kopieren.Click += (s, e) => Clipboard.SetText(ObsDockUrl());
            neueAdresse.Click += (s, e) => ObsDockNeu();
            DockPanel.SetDock(neueAdresse, Dock.Right);
            DockPanel.SetDock(kopieren, Dock.Right);
            dockZeile.Children.Add(neueAdresse);
            dockZeile.Children.Add(kopieren);
            dockZeile.Children.Add(obsDockFeld);
            dock.Children.Add(dockZeile);
            dock.Children.Add(Anleitung(T("So kommt das Dock in OBS:"), new[]
            {
                T("Oben auf „Kopieren“ klicken."),
                T("In OBS: Docks → Benutzerdefinierte Browser-Docks …"),
                T("Als Dock-Name „GlowCast“ eintragen, die Adresse bei „URL“ einfügen → Übernehmen."),
                T("Das Dock an den Rand ziehen (ideal 320 bis 420 Pixel breit).")
            }));
            dock.Children.Add(Hinweis(T("Die Adresse enthält einen geheimen Schlüssel. Nur damit nimmt GlowCast Befehle an, fremde Webseiten können nichts auslösen. Nicht weitergeben.")));
            seite.Children.Add(Karte(T("OBS-Dock"), T("Steuerpult als Browser-Dock"), dock, false));
            return seite;
        }

        /// <summary>
        /// Prefixes a check mark or a warning sign and colours the line green or red. Stop followed
        /// by Start restarts the countdown, so the newest message always stays the full six
        /// seconds. The tick stops the timer and empties the text, which makes each run one-shot.
        /// </summary>
        private void ObsMeldungZeigen(string text, bool ok)
        {
            // The field is null when the page was built without the licence, and then the message
            // is dropped.
            if (obsMeldung == null) return;
            obsMeldung.Text = (ok ? "✓ " : "⚠ ") + text;
            obsMeldung.Foreground = new SolidColorBrush(ok ? Gruen : Rot);
            if (obsMeldungTimer == null)
            {
                obsMeldungTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
                obsMeldungTimer.Tick += (s, e) =>
                {
                    obsMeldungTimer.Stop();
                    obsMeldung.Text = "";
                };
            }
            obsMeldungTimer.Stop();
            obsMeldungTimer.Start();
        }

        /// <summary>
        /// Runs an OBS action from a button: the button is disabled while it runs, the result
        /// or the error is shown under the controls, then the OBS status is drawn again.
        /// </summary>
        private async void ObsAktion(Button knopf, Func<Task<string>> aktion)
        {
            // Disabling first keeps a second click from starting another OBS request while this
            // one is pending.
            knopf.IsEnabled = false;
            // The awaited string is the success text. Any exception, whether thrown by the call or
            // by the task, goes to the red line, so nothing escapes this async void handler.
            try { ObsMeldungZeigen(await aktion(), true); }
            catch (Exception ex) { ObsMeldungZeigen(Anbindung.Kurz(ex), false); }
            knopf.IsEnabled = true;
            // Called after re-enabling, so the scene buttons are disabled again while OBS is not
            // connected.
            ObsStatusAktualisieren();
        }

        private Task<string> ObsSzeneWechseln(string id)
        {
            // A switch from the studio is never automatic.
            return st.Obs.SzeneWechseln(id, false);
        }

        private async Task<string> ObsAllesNeuLaden()
        {
            // Singular only for exactly one. For example, 3 gives "3 Overlays neu geladen" and 0
            // takes the plural form too.
            int anzahl = await st.Obs.AlleNeuLaden();
            return anzahl == 1 ? T("1 Overlay neu geladen") : T("{0} Overlays neu geladen", anzahl);
        }

        private void ObsPasswortSetzen(string passwort)
        {
            // An empty password removes the stored one, since Verschluesseln keeps "" as "". The
            // link is started again so that it signs in with the new password.
            st.Obs.Aendern(e => e.passwortDpapi = ObsSpeicher.Verschluesseln(passwort), false);
            // Starting again drops the old sign-in so the link connects with the password just
            // saved.
            st.Obs.Starten();
            // Only a non-empty password gets the confirmation, so "Entfernen" shows no message of
            // its own.
            if (passwort.Length > 0) ObsMeldungZeigen(T("Passwort verschlüsselt gespeichert"), true);
            // Redraws the status at once instead of waiting for the next refresh, which also
            // applies after a reconnect.
            ObsStatusAktualisieren();
        }

        private void ObsNeuVerbinden()
        {
            // The page writes host, port and "Mit OBS verbinden" straight into Einst. The empty
            // change saves them, and Starten connects again with them.
            st.Obs.Aendern(e => { }, false);
            st.Obs.Starten();
            ObsStatusAktualisieren();
        }

        private void ObsDockNeu()
        {
            // Any answer other than Yes leaves the old token and address unchanged.
            if (Frage(T("Neue Dock-Adresse erzeugen? Ein bereits eingerichtetes Dock muss danach mit der neuen Adresse neu angelegt werden.")) != MessageBoxResult.Yes) return;
            // The new token is saved through Aendern. The field below is then rebuilt from
            // ObsDockUrl, which now reads the new token.
            st.Obs.Aendern(e => e.dockToken = ObsSpeicher.NeuerToken(), false);
            obsDockFeld.Text = ObsDockUrl();
        }

        /// <summary>
        /// Returns a locked card when the transition licence flag is off. Otherwise it shows the
        /// switch, the duration and a live status line.
        /// </summary>
        private UIElement KarteUebergang()
        {
            string erklaerung = T("Beim Szenenwechsel über {0} (Studio, Dock, Automatik) deckt die Quelle „{1}“ das Bild ab, {0} schaltet in der Mitte um und gibt das Bild wieder frei. Jedes Design hat seine eigene Animation. Wechselst du direkt in OBS, kommt nur das Freigeben.", "GlowCast", ObsPlan.Uebergang.Name);
            if (!Lizenz.UebergangFrei)
                return Karte(T("Übergang (Stinger)"), null, PremiumSperre(erklaerung), true);
            // u supplies only the starting values. Changes are written through st.Aendern into the
            // current settings and not into this local reference.
            UebergangEinst u = st.Aktuell.uebergang;
            var stapel = new StackPanel();
            stapel.Children.Add(Leise(erklaerung, 12));
            stapel.Children.Add(new Border { Height = 8 });
            stapel.Children.Add(Schalter(T("Übergang beim Szenenwechsel"), u.aktiv, v => st.Aendern(x => x.uebergang.aktiv = v)));
            // 400 to 2000 ms, the range that Einstellungen keeps the duration in.
            stapel.Children.Add(Feld(T("Dauer in Millisekunden (gesamt)"), NeuesZahlfeld(u.dauerMs, 400, 2000, 100, v => st.Aendern(x => x.uebergang.dauerMs = v))));
            var status = StatusZeile();
            stapel.Children.Add(status);
            // Each tick checks whether OBS has the transition page open right now; the page names
            // itself after its file.
            Action zeigen = () =>
            {
                // Without a running server the answer is false, so the line shows yellow. The
                // match is a case-sensitive ordinal prefix test on the page names.
                bool offen = st.Server != null && st.Server.ObsSeiten().Any(n => n.StartsWith("uebergang", StringComparison.Ordinal));
                Zeile(status, offen ? Gruen : Gelb, offen ? T("Übergang ist in OBS verbunden")
                    : T("Übergang ist in OBS noch nicht verbunden: oben „In OBS einrichten“ ausführen"));
            };
            // Stored so the status line can be refreshed again later while the window is open.
            laufendeAnzeigen.Add(zeigen);
            // Runs once right away so the status line is filled before the first refresh.
            zeigen();
            return Karte(T("Übergang (Stinger)"), T("animierter Szenenwechsel"), stapel, false);
        }

        private void ObsExportieren()
        {
            // The suggested file name, filter and title pass through T like all other visible
            // text.
            var dialog = new SaveFileDialog
            {
                FileName = T("GlowCast-Szenen.json"),
                DefaultExt = ".json",
                Filter = T("OBS-Szenen-Sammlung (*.json)|*.json"),
                Title = T("Szenen-Sammlung für OBS speichern")
            };
            // ShowDialog returns bool?, so both cancel (false) and null end here without writing
            // anything.
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                // Basis() is handed over so the written file carries the same base address the
                // running overlays use.
                ObsSammlung.Speichern(dialog.FileName, Basis());
                ObsMeldungZeigen(T("Gespeichert. In OBS: Szenen-Sammlung → Importieren"), true);
                // After a successful write, the result appears both in the short green line and in
                // a dialog with the full path and the import steps.
                MessageBox.Show(this,
                    T("Gespeichert:") + "\n" + dialog.FileName + "\n\n" + T("In OBS: Szenen-Sammlung → Importieren → Datei wählen → Importieren, danach unter Szenen-Sammlung „GlowCast“ auswählen."),
                    T("Szenen-Sammlung exportiert"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // A failed write shows only the exception message in the red line, with no dialog.
                ObsMeldungZeigen(T("Speichern fehlgeschlagen: {0}", new object[] { ex.Message }), false);
            }
        }

        /// <summary>
        /// Formats a span as hours:minutes:seconds. Hours come from TotalHours cast to int, so they
        /// keep counting past a day and are not padded. For example, 1 day 2 h 5 min 9 s gives
        /// "26:05:09", and 1 h 2 min 3 s gives "1:02:03".
        /// </summary>
        private static string Dauer(TimeSpan t)
        {
            return ((int)t.TotalHours) + ":" + t.Minutes.ToString("00") + ":" + t.Seconds.ToString("00");
        }
    }
}

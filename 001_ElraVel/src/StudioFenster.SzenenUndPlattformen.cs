/*
 * Builds three pages of the studio window: the webcam-frame editor, the scenes page (stream
 * session, countdown, scene texts) and the platforms page. Each builder reads the current settings
 * from st.Aktuell and wires its controls so that edits write back through st.Aendern. The
 * countdown target reaches ZielSetzen either from typed text via ZielAusText or from the quick
 * buttons. ZielSetzen normalizes and stores the target, then broadcasts a "szene" message. Several
 * builders store controls in window fields (sitzungInfo, zielZeit, countdownInfo, twitchStatus,
 * ytStatus) so that code outside the builder can update them later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ElraVel
{
    public partial class StudioFenster : Window
    {
        /// <summary>
        /// Builds the webcam-frame editor, with settings on the left and a 224×126 preview stage on
        /// the right. A KameraEditor holds the preview frame and the four number fields. Its
        /// zeichnen, aendern and werteHolen delegates are pointed at its own methods before any
        /// field exists. zeichnen is invoked only at the end, after rahmen and all four number
        /// fields have been assigned.
        /// </summary>
        private FrameworkElement Kamera()
        {
            var vorschau = new KameraEditor { fenster = this };
            var k = st.Aktuell.kamera;

            var raster = new Grid();
            raster.ColumnDefinitions.Add(new ColumnDefinition());
            // The left column keeps the default star width and takes whatever the fixed 250-pixel
            // right column leaves.
            raster.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });

            var links = new StackPanel();
            // 224 by 126 is a 16:9 stage (224 / 126 ≈ 1.78). ClipToBounds hides any part of the
            // frame rectangle that is moved past the stage edges.
            var buehne = new Canvas { Width = 224, Height = 126, ClipToBounds = true };
            var bild = new Border
            {
                Width = 224,
                Height = 126,
                CornerRadius = new CornerRadius(8),
                Background = new LinearGradientBrush(Color.FromRgb(34, 38, 58), Color.FromRgb(18, 20, 32), 45),
                BorderBrush = Widgets.Glas.Weiss(48),
                BorderThickness = new Thickness(1)
            };
            // Canvas children are drawn in insertion order, so the background is added first and
            // the frame added next is drawn on top of it.
            buehne.Children.Add(bild);

            vorschau.rahmen = new Border
            {
                BorderBrush = (Brush)Resources["NeonVerlauf"],
                BorderThickness = new Thickness(2),
                Background = new SolidColorBrush(Color.FromArgb(48, NeonA.R, NeonA.G, NeonA.B))
            };
            buehne.Children.Add(vorschau.rahmen);

            vorschau.zeichnen = vorschau.Zeichnen;
            vorschau.aendern = vorschau.Aendern;
            vorschau.werteHolen = vorschau.WerteHolen;

            // The initial state comes from the stored kamera.sichtbar; toggling goes to the
            // editor's SichtbarGeaendert.
            links.Children.Add(Schalter(T("Webcam-Rahmen anzeigen"), k.sichtbar, vorschau.SichtbarGeaendert));

            // The short corner codes and the translated names line up by position, so both arrays
            // must keep the same order. Unlike the form chips, null is passed where the form chips
            // pass the current value.
            var ecken = new[] { "ol", "or", "ul", "ur" };
            var eckenNamen = new[] { T("oben links"), T("oben rechts"), T("unten links"), T("unten rechts") };
            links.Children.Add(Feld(T("Schnell platzieren"), Chips(ecken, eckenNamen, null, vorschau.EckeGewaehlt, false)));

            var formen = new[] { "rund", "abgerundet", "eckig" };
            var formNamen = new[] { T("rund"), T("abgerundet"), T("eckig") };
            links.Children.Add(Feld(T("Form"), Chips(formen, formNamen, k.form, vorschau.FormGeaendert, false)));

            // Each of the four fields starts from the stored kamera value, and each reports
            // changes to its own editor handler.
            vorschau.fb = NeuesZahlfeld(k.breite, 80, 1920, 20, vorschau.BreiteGeaendert);
            vorschau.fh = NeuesZahlfeld(k.hoehe, 80, 1080, 20, vorschau.HoeheGeaendert);
            vorschau.fx = NeuesZahlfeld(k.x, 0, 1920, 20, vorschau.XGeaendert);
            vorschau.fy = NeuesZahlfeld(k.y, 0, 1080, 20, vorschau.YGeaendert);
            links.Children.Add(Zeile2(Feld(T("Breite"), vorschau.fb), Feld(T("Höhe"), vorschau.fh)));
            links.Children.Add(Zeile2(Feld(T("Abstand links (X)"), vorschau.fx), Feld(T("Abstand oben (Y)"), vorschau.fy)));
            raster.Children.Add(links);

            var rechts = new StackPanel { Margin = new Thickness(22, 4, 0, 0) };
            rechts.Children.Add(Leise(T("Vorschau"), 11.5));
            rechts.Children.Add(buehne);
            Grid.SetColumn(rechts, 1);
            raster.Children.Add(rechts);

            vorschau.zeichnen();
            return raster;
        }

        /// <summary>
        /// Builds the scenes page from a vertical stack of cards: session, countdown, scene texts,
        /// and then the cards from KarteAlleTexte, KarteOffline and KarteZiele. The countdown text
        /// box and the two info text blocks go into window fields so that ZielSetzen and the status
        /// update can reach them.
        /// </summary>
        private UIElement SeiteSzenen()
        {
            var B = st.Aktuell;

            var seite = Stapel();
            var sit = new StackPanel();
            sit.Children.Add(Leise(T("Drück das zu Beginn jedes Streams. Die Laufzeit in „Ingame“ zählt ab hier, und die Endszene zeigt alle Follower, Subs, Raids und Unterstützer dieser Sitzung."), 12));
            var knoepfe = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            var start = new Button { Content = T("Stream gestartet / neue Sitzung"), Style = (Style)Resources["Primaer"], Margin = new Thickness(0, 0, 14, 0) };
            start.Click += delegate { NeueSitzung(); };
            sitzungInfo = new TextBlock { FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Foreground = new SolidColorBrush(NeonB) };
            knoepfe.Children.Add(start);
            knoepfe.Children.Add(sitzungInfo);
            sit.Children.Add(knoepfe);
            seite.Children.Add(Karte(T("Stream-Sitzung"), null, sit));

            // Countdown
            var cds = new StackPanel();
            var reihe = new WrapPanel();
            DateTimeOffset ziel;
            // Pre-fills the box with the stored target, parsed culture-invariantly and shown in
            // local time. For example, a stored 18:30 at offset +00:00 shows as 20:30 on a machine
            // at UTC+2. An empty or unparseable value falls back to "20:00".
            zielZeit = new TextBox
            {
                Width = 90,
                FontSize = 18,
                FontFamily = new FontFamily("Consolas"),
                Text = DateTimeOffset.TryParse(B.countdownZiel, System.Globalization.CultureInfo.InvariantCulture,
                                               System.Globalization.DateTimeStyles.None, out ziel)
                                               ? ziel.ToLocalTime().ToString("HH:mm") : "20:00",
                MaxLength = 5,
                Margin = new Thickness(0, 0, 10, 6),
                ToolTip = T("Uhrzeit, z. B. 20:00")
            };
            var uebernahme = new Button { Content = T("Übernehmen"), Style = (Style)Resources["Primaer"], Margin = new Thickness(0, 0, 18, 6) };
            uebernahme.Click += delegate { ZielAusText(); };
            // Enter in the box applies the time exactly like the Übernehmen button.
            zielZeit.KeyDown += (o, a) => { if (a.Key == Key.Return) ZielAusText(); };
            reihe.Children.Add(zielZeit);
            reihe.Children.Add(uebernahme);
            foreach (var min in new[] { 5, 10, 15 })
            {
                // Each button's handler captures its own minute value (5, 10 or 15).
                var m = min;
                var b = new Button { Content = T("+{0} Minuten", m), Margin = new Thickness(0, 0, 8, 6) };
                // The target is computed at click time from the current clock. ZielSetzen then
                // drops the seconds, so +5 at 19:12:40 gives 19:17.
                b.Click += delegate { ZielSetzen(DateTimeOffset.Now.AddMinutes(m)); };
                reihe.Children.Add(b);
            }
            cds.Children.Add(Leise(T("Startzeit des Streams. Die Startszene zählt bis dahin herunter."), 12));
            cds.Children.Add(new Border { Height = 10 });
            cds.Children.Add(reihe);
            countdownInfo = new TextBlock
            {
                FontSize = 13,
                Margin = new Thickness(0, 6, 0, 0),
                Foreground = new SolidColorBrush(NeonB)
            };
            cds.Children.Add(countdownInfo);
            seite.Children.Add(Karte(T("Countdown"), null, cds));

            // Texte
            var texte = new StackPanel();
            // Every scene text goes straight into the settings through st.Aendern, with no
            // separate save step.
            texte.Children.Add(Feld(T("Startszene („Gleich geht's los“)"), Eingabe(B.texte.start, 120, v => st.Aendern(x => x.texte.start = v))));
            texte.Children.Add(Feld(T("Pause-Szene („Gleich zurück“)"), Eingabe(B.texte.pause, 120, v => st.Aendern(x => x.texte.pause = v))));
            texte.Children.Add(Feld(T("Endszene („Danke fürs Zuschauen“)"), Eingabe(B.texte.ende, 120, v => st.Aendern(x => x.texte.ende = v))));
            seite.Children.Add(Karte(T("Texte der Szenen"), null, texte));

            seite.Children.Add(KarteAlleTexte());

            seite.Children.Add(KarteOffline());

            seite.Children.Add(KarteZiele());
            return seite;
        }

        /// <summary>
        /// Starts a new stream session by resetting Zentrale.Sitzung. Confirmation is asked only
        /// when highlights are remembered and snapshot is null; cancelling leaves the old session
        /// untouched. The status display is refreshed afterwards.
        /// </summary>
        private void NeueSitzung()
        {
            var n = Zentrale.Sitzung.Anzahl;
            if (n > 0 && snapshot == null)
            {
                if (MessageBox.Show(this, T("Neue Sitzung starten? Die {0} gemerkten Highlights der letzten Sitzung werden geleert.", n),
                                    "GlowCast", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                    return;
            }
            Zentrale.Sitzung.Neu();
            StatusAktualisieren();
        }

        /// <summary>
        /// Parses the typed time culture-invariantly in one of five formats, for example "7:05",
        /// "19:30", "19.30" or "1930". On failure the border turns red and nothing is stored.
        /// </summary>
        private void ZielAusText()
        {
            DateTime uhr;
            if (!DateTime.TryParseExact(zielZeit.Text.Trim(), new[] { "H:mm", "HH:mm", "H.mm", "HH.mm", "HHmm" },
                                        System.Globalization.CultureInfo.InvariantCulture,
                                        System.Globalization.DateTimeStyles.None, out uhr))
            {
                zielZeit.BorderBrush = new SolidColorBrush(Rot);
                return;
            }
            // A successful parse restores the normal border, so an earlier red marking disappears.
            zielZeit.BorderBrush = (Brush)Resources["FeldRand"];
            var jetzt = DateTimeOffset.Now;
            // Combines today's date and the current offset with the typed hour and minute; the
            // seconds are always 0.
            var ziel = new DateTimeOffset(jetzt.Year, jetzt.Month, jetzt.Day, uhr.Hour, uhr.Minute, 0, jetzt.Offset);
            // A time more than one minute in the past rolls over to tomorrow. At 21:00:00,
            // entering "20:00" gives tomorrow 20:00, while "20:59" is not earlier than 20:59:00
            // and stays today.
            if (ziel < jetzt.AddMinutes(-1)) ziel = ziel.AddDays(1);
            ZielSetzen(ziel);
        }

        /// <summary>
        /// Stores a countdown target and notifies the overlays. Seconds are dropped, and the offset
        /// is recomputed from the local time zone for that wall-clock time. A target that lands on
        /// the other side of a daylight-saving change therefore gets the offset valid at that
        /// moment rather than the current one.
        /// </summary>
        private void ZielSetzen(DateTimeOffset ziel)
        {
            ziel = new DateTimeOffset(ziel.Year, ziel.Month, ziel.Day, ziel.Hour, ziel.Minute, 0,
                                      TimeZoneInfo.Local.GetUtcOffset(ziel.DateTime));
            // The target is saved as text through Json.Zeit, the same field the scenes page parses
            // when it pre-fills the box.
            st.Aendern(x => x.countdownZiel = Json.Zeit(ziel));
            // Sends a "szene" message with aktion "countdown-neu" after the setting has been
            // changed.
            Zentrale.Senden("szene", new Dictionary<string, object> { { "aktion", "countdown-neu" } });
            // zielZeit is only assigned when the scenes page is built, so the check allows calls
            // before that. The box then shows the normalized time, for example "1930" becomes
            // "19:30".
            if (zielZeit != null) zielZeit.Text = ziel.ToString("HH:mm");
        }

        /// <summary>
        /// Builds the platforms page from cards in a fixed order. The YouTube and Kick cards become
        /// PremiumSperre cards when the matching Lizenz flag is false. The page ends with the
        /// input-key card.
        /// </summary>
        private UIElement SeitePlattformen()
        {
            var B = st.Aktuell;
            var seite = Stapel();

            // Twitch
            var twitch = new StackPanel();
            twitch.Children.Add(Schalter(T("Twitch-Chat und -Alerts anzeigen"), B.plattformen.twitch.aktiv,
                v => st.Aendern(x => x.plattformen.twitch.aktiv = v)));
            twitch.Children.Add(Feld(T("Kanalname (wie in twitch.tv/kanalname)"),
                Eingabe(B.plattformen.twitch.kanal, 40, v => st.Aendern(x => x.plattformen.twitch.kanal = v.Trim().TrimStart('#')))));
            // The status line is kept in a field so that it can be updated outside this method.
            twitchStatus = StatusZeile();
            twitch.Children.Add(twitchStatus);
            twitch.Children.Add(Leise(T("Kein Login nötig: Chat, Subs, Geschenk-Subs, Raids und Bits kommen automatisch."), 12));
            twitchFollowHinweis = Hinweis(T("Follows kann Twitch ohne Anmeldung nicht melden. Für Follow-Alerts melde dich unten mit deinem Twitch-Konto an oder richte Streamer.bot ein (Anleitung unten bei TikTok, Ereignis „Twitch → Follow“)."));
            twitch.Children.Add(twitchFollowHinweis);
            seite.Children.Add(Karte("Twitch", null, twitch));

            // Twitch-Konto
            seite.Children.Add(Karte(T("Twitch-Konto"), T("optional · Follows, Kanalpunkte, Hype-Train, Umfragen"), TwitchKontoKarte()));

            // Twitch-Erweiterungen
            seite.Children.Add(KarteTwitchErweiterung());

            // YouTube
            if (!Lizenz.YouTubeFrei)
                seite.Children.Add(Karte("YouTube", null,
                    PremiumSperre(T("Hol YouTube mit ins Boot: Mit Pro erscheinen Chat, Super Chats und neue Mitglieder direkt in deinen Overlays.")), true));
            else
                seite.Children.Add(Karte("YouTube", null, YouTubeFeld(B)));

            // Kick
            if (!Lizenz.KickFrei)
                seite.Children.Add(Karte("Kick", null,
                    PremiumSperre(T("Mit Pro landet auch dein Kick-Chat in deinen Overlays, Seite an Seite mit Twitch und TikTok.")), true));
            else
                seite.Children.Add(KickKarte(B));

            // TikFinity
            seite.Children.Add(Karte(T("TikTok direkt"), T("über die TikFinity-Desktop-App"), TikFinityKarte(B)));

            // TikTok über TikFinity oder Streamer.bot
            seite.Children.Add(Karte(T("TikTok (und Extras für Kick und Twitch-Follows)"), T("über TikFinity oder Streamer.bot"), TikTok()));

            // Spenden
            seite.Children.Add(KarteSpenden());

            // Eingangsschlüssel
            var schl = new StackPanel();
            // The key is trimmed before storing; an empty value means no key is set.
            var eingabe = Eingabe(B.eingangSchluessel, 64, v => st.Aendern(x => x.eingangSchluessel = v.Trim()));
            eingabe.FontFamily = new FontFamily("Consolas");
            var neu = new Button { Content = T("Zufällig erzeugen"), Margin = new Thickness(8, 0, 0, 0) };
            // A GUID in "N" format is 32 hex digits with no hyphens; the first 20 of them become
            // the key.
            neu.Click += delegate { eingabe.Text = Guid.NewGuid().ToString("N").Substring(0, 20); };
            var reihe = new DockPanel();
            // The button is docked right and added before the text box, so the box, as the last
            // child, fills the remaining width.
            DockPanel.SetDock(neu, Dock.Right);
            reihe.Children.Add(neu);
            reihe.Children.Add(eingabe);
            schl.Children.Add(Leise(T("Optional. Ist ein Schlüssel gesetzt, nimmt {0} Ereignisse von außen nur an, wenn der Kopf „X-Overlay-Schluessel“ ihn enthält. Leer lassen, wenn du unsicher bist.", "GlowCast"), 12));
            schl.Children.Add(new Border { Height = 8 });
            schl.Children.Add(reihe);
            seite.Children.Add(Karte(T("Eingangsschlüssel"), null, schl));
            return seite;
        }

        /// <summary>
        /// Builds the YouTube settings block: on/off switch, API key, video ID or link, reconnect
        /// button with status line, setup steps and a quota hint.
        /// </summary>
        private FrameworkElement YouTubeFeld(Einstellungen e)
        {
            var stapel = new StackPanel();
            stapel.Children.Add(Schalter(T("YouTube-Chat abrufen"), e.plattformen.youtube.aktiv, v => st.Aendern(x => x.plattformen.youtube.aktiv = v)));

            var pw = new PasswordBox { Password = e.plattformen.youtube.apiSchluessel ?? "" };
            // The PasswordBox is saved through a delayed timer from Verzoegert instead of on every
            // keystroke. Each change stops and restarts the timer, so only the value present when
            // it fires is trimmed and stored.
            var pwTimer = Verzoegert(delegate { var v = pw.Password.Trim(); st.Aendern(x => x.plattformen.youtube.apiSchluessel = v); });
            pw.PasswordChanged += delegate { pwTimer.Stop(); pwTimer.Start(); };
            var vid = Eingabe(e.plattformen.youtube.videoId, 200, v => st.Aendern(x => x.plattformen.youtube.videoId = v.Trim()));
            vid.ToolTip = T("Video-ID oder ganzer Link zum Livestream");
            stapel.Children.Add(Zeile2(Feld(T("API-Schlüssel (bleibt auf diesem PC)"), pw), Feld(T("Video-ID oder Link des Livestreams"), vid)));

            var neu = new Button { Content = T("Neu verbinden"), Margin = new Thickness(10, 4, 0, 0) };
            // Reconnecting is left to st.YouTubeNeu; this button only triggers it.
            neu.Click += delegate { st.YouTubeNeu(); };
            var reihe = new DockPanel();
            DockPanel.SetDock(neu, Dock.Right);
            // ytStatus is stored in a window field, like twitchStatus, for updates from elsewhere.
            ytStatus = StatusZeile();
            reihe.Children.Add(neu);
            reihe.Children.Add(ytStatus);
            stapel.Children.Add(reihe);

            stapel.Children.Add(Anleitung(T("So bekommst du den Schlüssel (einmalig, kostenlos):"), new[] {
                T("console.cloud.google.com öffnen und mit deinem Google-Konto anmelden."),
                T("Oben ein neues Projekt anlegen (Name egal, z. B. „Overlay“)."),
                T("„APIs & Dienste“ → „Bibliothek“ → „YouTube Data API v3“ suchen → „Aktivieren“."),
                T("„APIs & Dienste“ → „Anmeldedaten“ → „Anmeldedaten erstellen“ → „API-Schlüssel“."),
                T("Schlüssel kopieren und hier einfügen. Tipp: unter „Schlüssel einschränken“ nur die YouTube Data API v3 erlauben.")
            }));
            // The polling interval of 6 seconds is passed as a format argument rather than written
            // into the text.
            stapel.Children.Add(Hinweis(T("Google erlaubt pro Tag ein begrenztes Kontingent. {0} fragt höchstens alle {1} Sekunden ab, das reicht für gut 3 Stunden Livestream am Tag. Schalte YouTube aus, wenn du nicht streamst. Nach jedem neuen Livestream die neue Video-ID eintragen.", "GlowCast", 6)));
            return stapel;
        }

        /// <summary>
        /// Builds the help block for sending events over HTTP from external tools. It shows the
        /// POST address, built as Basis() plus "ereignis", step lists, copyable JSON examples for
        /// an alert and a chat message, and a ready-made Streamer.bot script.
        /// </summary>
        private FrameworkElement TikTok()
        {
            var stapel = new StackPanel();
            stapel.Children.Add(Leise(T("TikTok hat keine freie Schnittstelle. Programme wie TikFinity oder Streamer.bot lesen den TikTok-Live mit und können jedes Ereignis an {0} weiterschicken.", "GlowCast"), 12));
            var url = Basis() + "ereignis";
            stapel.Children.Add(Feld(T("Ziel-Adresse (HTTP POST)"), Kopierfeld(url, false)));

            stapel.Children.Add(Anleitung(T("Mit TikFinity (am einfachsten):"), new[] {
                T("TikFinity installieren, starten und mit deinem TikTok-Namen verbinden."),
                T("„Actions & Events“ → „Create new Action“ → Aktion „Webhook / HTTP Request“ wählen (je nach Version „Trigger Webhook“)."),
                T("Methode POST, Adresse von oben einfügen, als Inhalt das Beispiel unten (Typ JSON)."),
                T("Unter „Events“ festlegen, wann es auslöst, z. B. „Gift“, „Follow“, „Subscribe“ oder „Chat“."),
                T("Im Reiter „Test“ hier in {0} siehst du, ob es ankommt.", "GlowCast")
            }));

            stapel.Children.Add(Anleitung(T("Mit Streamer.bot (auch für Kick und Twitch-Follows):"), new[] {
                T("Streamer.bot öffnen → „Platforms“ → Twitch bzw. Kick mit deinem Konto verbinden (für TikTok ist TikFinity einfacher)."),
                T("„Actions“ → Rechtsklick „Add“ → Name z. B. „Overlay Alert“."),
                T("Bei „Triggers“ das Ereignis hinzufügen, z. B. „Twitch → Follow“, „Kick → Follow“ oder „TikTok → Gift“."),
                T("Bei „Sub-Actions“: Rechtsklick → „Core“ → „C#“ → „Execute C# Code“ und den Code unten einfügen (art und plattform passend ändern), dann „Compile“ und „Save and Compile“."),
                T("Fertig: Löst das Ereignis aus, schickt Streamer.bot es per HTTP-POST an {0}.", "GlowCast")
            }));

            // Sample alert payload for a TikTok gift. %user% is left as literal text in the JSON
            // for the user to replace or for the sending tool to fill in.
            var beispiel = "{\n  \"typ\": \"alert\",\n  \"art\": \"geschenk-tiktok\",\n  \"plattform\": \"tiktok\",\n  \"name\": \"%user%\",\n  \"menge\": 5,\n  \"monate\": null,\n  \"text\": \"Rose\"\n}";
            stapel.Children.Add(Feld(T("Beispiel zum Kopieren (Alert)"), Kopierfeld(beispiel, true)));

            var chat = "{\n  \"typ\": \"chat\",\n  \"plattform\": \"tiktok\",\n  \"name\": \"%user%\",\n  \"text\": \"%message%\"\n}";
            stapel.Children.Add(Feld(T("Beispiel Chat-Nachricht"), Kopierfeld(chat, true)));

            // Generates a C# script for Streamer.bot. It reads the "user" argument, removes double
            // quotes so the name cannot break the hand-built JSON string, and falls back to the
            // translated "Jemand" when the argument is missing. It then posts a Twitch follow
            // alert and blocks with Wait until the request finishes. The address from Basis() is
            // baked in when the page is built.
            var cs = "using System.Net.Http;\nusing System.Text;\n\npublic class CPHInline\n{\n    public bool Execute()\n    {\n        string name = args.ContainsKey(\"user\") ? args[\"user\"].ToString().Replace(\"\\\"\", \"\") : \"" + T("Jemand") + "\";\n        string json = \"{\\\"typ\\\":\\\"alert\\\",\\\"art\\\":\\\"follow\\\",\\\"plattform\\\":\\\"twitch\\\",\\\"name\\\":\\\"\" + name + \"\\\"}\";\n        using (var c = new HttpClient())\n            c.PostAsync(\"" + Basis() + "ereignis\", new StringContent(json, Encoding.UTF8, \"application/json\")).Wait();\n        return true;\n    }\n}";
            stapel.Children.Add(Feld(T("Streamer.bot: C#-Code für die Sub-Action (Beispiel Follow)"), Kopierfeld(cs, true)));
            // Lists the accepted "art" values and the optional fields (waehrung, diamanten, menge
            // for likes) that the receiving side is documented to understand.
            stapel.Children.Add(Leise(T("Erlaubte Arten bei \"art\": follow, sub, resub, geschenk, raid, bits, superchat, mitglied, spende, geschenk-tiktok, kanalpunkte, like, teilen. Bei Spenden optional \"waehrung\": \"EUR\" (oder USD, CHF …), bei geschenk-tiktok optional \"diamanten\" (Wert), bei like \"menge\" = erreichte Like-Zahl. Für einen Follow einfach \"art\": \"follow\" und \"plattform\": \"twitch\" bzw. \"kick\" eintragen."), 11.5));
            return stapel;
        }
    }
}

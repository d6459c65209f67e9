/*
 * Builds two pages of the studio window: a test page whose buttons create sample alerts, chat
 * messages and control commands and send them through Zentrale.Senden, and a license page that
 * shows the Basic/Pro state, takes a key, reports update status and compares the two editions.
 * SeiteTest and SeiteLizenz create controls and store some of them in shared fields (hypeBalken,
 * hypeText, overlayZahl, letzteEreignisse, updateStatus, updateJetzt). EreignisZeigen and
 * UpdateAnzeigen later write into those fields. Both return early while their field is still null,
 * so they do nothing until the matching page has been built. Random names, texts and colours come
 * from the shared zufall generator and the TestNamen list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WForms = System.Windows.Forms;

namespace ElraVel
{
    public partial class StudioFenster : Window
    {
        private System.Windows.UIElement SeiteTest()
        {
            // The page is a vertical stack of cards; each block below fills one panel and wraps it
            // with Karte before adding it.
            StackPanel seite = Stapel();

            WrapPanel alerts = new WrapPanel();
            // Each row holds the alert kind sent as "art", the translated button label, and the
            // platform tag; TestAlert receives the first and third entries.
            string[][] arten = new string[][] {
        new string[]{"follow", T("Follow"), "twitch"},
        new string[]{"sub", T("Sub"), "twitch"},
        new string[]{"resub", T("Resub (12 Monate)"), "twitch"},
        new string[]{"geschenk", T("5 Geschenk-Subs"), "twitch"},
        new string[]{"raid", T("Raid (42)"), "twitch"},
        new string[]{"bits", T("500 Bits"), "twitch"},
        new string[]{"superchat", T("Super Chat"), "youtube"},
        new string[]{"mitglied", T("Mitglied"), "youtube"},
        new string[]{"spende", T("Spende"), "test"},
        new string[]{"geschenk-tiktok", T("TikTok-Geschenk"), "tiktok"},
        new string[]{"like", T("1000 Likes"), "tiktok"},
        new string[]{"teilen", T("Geteilt (TikTok)"), "tiktok"},
        new string[]{"kanalpunkte", T("Kanalpunkte"), "twitch"},
        new string[]{"test", T("Test-Alert"), "test"}
    };
            foreach (string[] a in arten)
            {
                // Copies the row into a local so each Click lambda keeps its own array.
                string[] art = a;
                Button d = new Button { Content = art[1], Margin = new Thickness(0, 0, 8, 8), MinWidth = 120 };
                d.Click += (s, e) => { this.TestAlert(art[0], art[2]); };
                alerts.Children.Add(d);
            }
            seite.Children.Add(this.Karte(T("Alerts auslösen"), T("erscheinen in alerts.html"), alerts, false));

            WrapPanel werkzeuge = new WrapPanel();
            Button chat = new Button { Content = T("Test-Chat-Nachricht"), Style = (Style)this.Resources["Primaer"], Margin = new Thickness(0, 0, 8, 8) };
            chat.Click += (s, e) => { this.TestChat(); };
            Button hype = new Button { Content = T("Hype-Stoß"), Margin = new Thickness(0, 0, 8, 8) };
            // Raises the hype value by a fixed step of 25 through the shared hype object instead
            // of sending a message directly.
            hype.Click += (s, e) => { Zentrale.Hype.Stoss(25); };
            Button leeren = new Button { Content = T("Chat leeren"), Margin = new Thickness(0, 0, 8, 8) };
            // Sends an empty payload; EreignisZeigen shows a "Chat gelöscht" line with no value
            // list when the dictionary is empty.
            leeren.Click += (s, e) => { Zentrale.Senden("chat-loeschen", new Dictionary<string, Object>()); };
            Button neuLaden = new Button { Content = T("Szenen neu laden"), Margin = new Thickness(0, 0, 8, 8) };
            neuLaden.Click += (s, e) => { Zentrale.Senden("szene", new Dictionary<string, Object>() { { "aktion", "neu-laden" } }); };
            werkzeuge.Children.Add(chat);
            werkzeuge.Children.Add(hype);
            werkzeuge.Children.Add(leeren);
            werkzeuge.Children.Add(neuLaden);
            seite.Children.Add(this.Karte(T("Chat & Hype"), null, werkzeuge, false));

            // The live card shows the hype text, a bar inside a rounded track, a small count line
            // and the list of recent events; the bar starts at width 0 and is widened elsewhere
            // through the hypeBalken field.
            StackPanel live = new StackPanel();
            Grid gleis = new Grid { Height = 14, Margin = new Thickness(0, 4, 0, 6) };
            // The translucent track lies underneath; the bar is added after it so it draws on top
            // and grows from the left edge.
            gleis.Children.Add(new Border { CornerRadius = new CornerRadius(7), Background = Widgets.Glas.Weiss(24) });
            hypeBalken = new Border
            {
                CornerRadius = new CornerRadius(7),
                Background = (Brush)this.Resources["NeonVerlauf"],
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Width = 0,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = NeonB, BlurRadius = 12, ShadowDepth = 0, Opacity = 0.8 }
            };
            gleis.Children.Add(hypeBalken);
            hypeText = new TextBlock { FontSize = 13 };
            overlayZahl = Leise("", 12);
            live.Children.Add(hypeText);
            live.Children.Add(gleis);
            live.Children.Add(overlayZahl);
            // Assigning this field switches EreignisZeigen from doing nothing to filling this
            // panel.
            letzteEreignisse = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            live.Children.Add(letzteEreignisse);
            // In demo mode three sample events are placed in the list so the card is not empty;
            // they are only shown here and not sent.
            if (st.Demo)
            {
                EreignisZeigen("chat", Ereignis.Chat("x", "twitch", T("NeonFuchs"), null, "Hype!! 🔥", null, null));
                EreignisZeigen("alert", Ereignis.Alert("raid", "twitch", T("PixelPirat"), 42, null, null));
                EreignisZeigen("chat", Ereignis.Chat("y", "youtube", "Mara", null, T("Hallo aus Wien 👋"), null, null));
            }
            seite.Children.Add(this.Karte(T("Live"), T("Hype-Wert und zuletzt verteilte Ereignisse"), live, false));
            return seite;
        }

        private void TestAlert(string art, string plattform)
        {
            // The name is picked at random from TestNamen and then passed through T, so it appears
            // in the current language.
            string name = T(this.TestNamen[zufall.Next(this.TestNamen.Length)]);
            // Every kind starts with no amount, months, text or currency. Only the branches below
            // fill the fields that kind uses; unknown kinds and "follow" and "sub" keep all of
            // them null.
            double? menge = null; int? monate = null; string text = null, waehr = null;
            if (art == "resub") { monate = 12; text = T("Ein Jahr dabei!"); }
            else if (art == "geschenk") { menge = 5; }
            else if (art == "raid") { menge = 42; }
            else if (art == "bits") { menge = 500; text = T("Cheer500 Weiter so!"); }
            else if (art == "superchat") { menge = 10; text = T("Grüße aus Hamburg"); waehr = "EUR"; }
            else if (art == "mitglied") { monate = 3; }
            else if (art == "spende") { menge = 5; text = T("Für den Kaffee ☕"); waehr = "EUR"; }
            else if (art == "geschenk-tiktok") { menge = 5; text = "Rose"; }
            else if (art == "kanalpunkte") { menge = 500; text = T("Hydrieren!"); }
            else if (art == "like") { menge = 1000; }
            else if (art == "test") { text = T("Das ist ein Test-Alert"); }
            // Example: "superchat" produces an alert with amount 10, the greeting text and
            // currency "EUR", tagged with the platform from the button row.
            Dictionary<string, Object> d = Ereignis.Alert(art, plattform, name, menge, monate, text, waehr);
            // Marks the payload as a test after Ereignis.Alert has built it, so anything reading
            // the alert can tell it apart from a real one.
            d["test"] = true;
            Zentrale.Senden("alert", d);
            // Records that a test alert was sent, and only calls Aendern when the flag is still
            // false, so repeated clicks do not write the settings again.
            if (!st.Aktuell.einstieg.testAlert)
            {
                st.Aendern(x => x.einstieg.testAlert = true);
            }
        }

        private void TestChat()
        {
            string[] texte = {
        "Hallo zusammen! Kappa",
        "Was für ein Spielzug 🔥🔥",
        "GG! Das war knapp",
        "Grüße aus Berlin 👋",
        "Lass uns heute den Boss schaffen!"
    };
            string name = T(this.TestNamen[zufall.Next(this.TestNamen.Length)]);
            // The sample line is translated before the emote is searched for, so a translation
            // without "Kappa" simply yields no emote.
            string text = T(texte[zufall.Next(texte.Length)]);
            List<Dictionary<string, Object>> emotes = new List<Dictionary<string, Object>>();
            // An ordinal search finds the exact word regardless of culture rules; -1 means the
            // text has no emote.
            int kappaPos = text.IndexOf("Kappa", StringComparison.Ordinal);
            if (kappaPos >= 0)
            {
                // The start is the length of the text before the word as measured by
                // StringInfoLaenge, and the end is that value plus 4, one less than the word's
                // five characters. For "Hallo zusammen! Kappa", a prefix measured as 16 gives the
                // pair 16 and 20.
                emotes.Add(Ereignis.Emote(new StringInfoLaenge(text.Substring(0, kappaPos)).Laenge, new StringInfoLaenge(text.Substring(0, kappaPos)).Laenge + 4, "https://static-cdn.jtvnw.net/emoticons/v2/25/default/dark/2.0"));
            }
            // Badges are split into three equal cases: Next(3)==0 gives moderator (1/3); otherwise
            // Next(2)==0 gives abonnent (2/3 × 1/2 = 1/3); the remaining third has no badge.
            List<string> abz = zufall.Next(3) == 0 ? new List<string>() { "moderator" } : zufall.Next(2) == 0 ? new List<string>() { "abonnent" } : new List<string>();
            string[] farben = { "#FF3CAC", "#00E5FF", "#FFD23F", "#3DDC84", "#7C5CFF" };
            // The id is "test-" plus the first 10 hex digits of a new GUID, so each test message
            // gets a fresh id. The platform tag is "test", and one of the five colours is picked
            // at random.
            Zentrale.Senden("chat", Ereignis.Chat("test-" + Guid.NewGuid().ToString("N").Substring(0, 10), "test", name, farben[zufall.Next(farben.Length)], text, abz, emotes));
        }

        /// <summary>
        /// Builds a one-line summary of a distributed event and puts it at the top of the live
        /// list, keeping at most eight lines.
        /// </summary>
        private void EreignisZeigen(string typ, Dictionary<string, Object> d)
        {
            // Hype and settings messages are not listed. Before the test page exists the field is
            // null and every event is ignored.
            if (letzteEreignisse == null || typ == "hype" || typ == "einstellungen") { return; }
            string text;
            if (typ == "chat")
            {
                text = Json.Str(d, "plattform") + " · " + Json.Str(d, "name") + ": " + Json.Str(d, "text");
            }
            else if (typ == "alert")
            {
                // The amount part is added only when the "menge" key holds a value, so alerts
                // without an amount end after the name.
                text = T("Alert") + " " + Json.Str(d, "art") + " · " + Json.Str(d, "name") + (Json.Hole(d, "menge") != null ? " · " + Json.Str(d, "menge") : "");
            }
            else if (typ == "chat-loeschen")
            {
                // Lists all payload values joined by commas. Example: the "chat-loeschen" message
                // from the test button has an empty dictionary, so no brackets are added.
                text = T("Chat gelöscht") + (d.Count > 0 ? " (" + String.Join(", ", d.Values) + ")" : "");
            }
            else
            {
                // Any other type, such as the "szene" message, shows its type and its "aktion"
                // value, for example "szene · neu-laden".
                text = typ + " · " + Json.Str(d, "aktion");
            }
            TextBlock zeile = new TextBlock
            {
                Text = DateTime.Now.ToString("HH:mm:ss") + "   " + text,
                FontSize = 12,
                Foreground = Widgets.Glas.Weiss(typ == "alert" ? (byte)255 : (byte)176),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 0, 3)
            };
            // Alerts get the neon colour instead of the full-white brush set just above; other
            // types keep the dimmer white at alpha 176.
            if (typ == "alert")
            {
                zeile.Foreground = new SolidColorBrush(NeonB);
            }
            // The newest line goes in at index 0, and the loop then removes from the end, so the
            // ninth and older entries drop off.
            letzteEreignisse.Children.Insert(0, zeile);
            while (letzteEreignisse.Children.Count > 8)
            {
                letzteEreignisse.Children.RemoveAt(letzteEreignisse.Children.Count - 1);
            }
        }
        /// <summary>
        /// Builds the license page. With a stored key it shows the Pro card with removal; otherwise
        /// it shows trial status, key entry and purchase. The update card and the edition
        /// comparison follow in both cases.
        /// </summary>
        private System.Windows.UIElement SeiteLizenz()
        {
            StackPanel seite = Stapel();

            StackPanel karte = new StackPanel();
            bool premium = Lizenz.Premium;
            TextBlock wer = new TextBlock { FontSize = 20, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) };
            wer.Inlines.Add(new Run("ValdeRel "));
            // Three states: a stored key shows "Pro"; no key but Premium true shows "Pro-Test";
            // otherwise "Basic". Both Pro states use the neon gradient.
            wer.Inlines.Add(new Run(Lizenz.Schluessel != null ? "Pro" : premium ? T("Pro-Test") : "Basic")
            {
                Foreground = premium ? (Brush)this.Resources["NeonVerlauf"] : new SolidColorBrush(Color.FromRgb(180, 186, 214))
            });
            karte.Children.Add(wer);

            if (Lizenz.Schluessel != null)
            {
                // Shows Lizenz.Verdeckt in the text rather than the raw key.
                karte.Children.Add(Leise(T("Alle Pro-Designs, Overlays, Plattformen und die OBS-Anbindung sind freigeschaltet. Schlüssel: {0}", Lizenz.Verdeckt), 12.5));
                Button weg = new Button { Content = T("Lizenz von diesem PC entfernen"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 14, 0, 0) };
                weg.Click += (s, e) =>
                {
                    // The confirmation dialog only appears while snapshot is null. When snapshot
                    // is set, the question is skipped and removal runs at once; Cancel or closing
                    // the dialog stops it.
                    if (snapshot == null && MessageBox.Show(this, T("Lizenz entfernen? {0} läuft danach als Basic. Deine Einstellungen bleiben erhalten, mit dem Schlüssel ist alles wieder da.", "ValdeRel"), "ValdeRel", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                    {
                        return;
                    }
                    // The argument is false in demo mode and true otherwise.
                    Lizenz.Entfernen(!st.Demo);
                };
                karte.Children.Add(weg);
                seite.Children.Add(this.Karte(T("Deine Lizenz"), null, karte, false));
            }
            else
            {
                // The trial states are checked in order: active trial first, then a possible trial
                // with its start button, then an expired trial. If none applies, only the general
                // Basic text follows.
                if (ProbePhase.Aktiv)
                {
                    TextBlock probe = new TextBlock
                    {
                        Text = T("Dein Pro-Test läuft bis {0}. Alles ist freigeschaltet. Danach läuft ValdeRel als Basic weiter, deine Einstellungen bleiben.", ProbePhase.Ende.ToLocalTime().ToString("dd.MM.yyyy HH:mm")),
                        FontSize = 13, TextWrapping = TextWrapping.Wrap,
                        Foreground = new SolidColorBrush(Gruen),
                        Margin = new Thickness(0, 0, 0, 10)
                    };
                    karte.Children.Add(probe);
                }
                else if (ProbePhase.Moeglich)
                {
                    karte.Children.Add(Leise(T("Hol dir {0} Tage lang alles, was Pro kann: jedes Design in voller Bewegung, Szenen per Klick, Spiele für deinen Chat. Gratis, ohne Konto und ohne Zahlungsdaten. Danach läuft ValdeRel als Basic weiter, deine Einstellungen bleiben.", 7), 12.5));
                    karte.Children.Add(this.ProbeKnopf());
                    karte.Children.Add(new Border { Height = 14 });
                }
                else if (ProbePhase.Abgelaufen)
                {
                    karte.Children.Add(Leise(T("Dein Pro-Test ist vorbei. Alles, was du eingerichtet hast, wartet auf dich: Mit dem Schlüssel ist es sofort wieder da."), 12.5));
                }
                karte.Children.Add(Leise(T("Basic ist kostenlos und braucht keinen Schlüssel. Für Pro trägst du hier den Lizenzschlüssel aus deinem Kauf ein."), 12.5));
                // Input is forced to upper case and limited to 40 characters, so Eintragen always
                // receives upper-case text. The tooltip shows the grouped key layout.
                TextBox feld = new TextBox
                {
                    MaxLength = 40,
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 16,
                    CharacterCasing = CharacterCasing.Upper,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    ToolTip = "XXXXX-XXXXX-XXXXX-XXXXX"
                };
                Button frei = new Button { Content = T("Freischalten"), Style = (Style)this.Resources["Primaer"], Margin = new Thickness(8, 0, 0, 0), MinWidth = 120 };
                TextBlock meldung = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
                Action pruefen = () =>
                {
                    // Submits the typed text; the returned result chooses between doing nothing
                    // here on success and showing the error.
                    Lizenz.Ergebnis erg = Lizenz.Eintragen(feld.Text, !st.Demo);
                    if (erg == Lizenz.Ergebnis.Ok)
                    {
                        return;
                    }
                    // On failure the message text comes from Lizenz.Text for that result, and both
                    // the message and the field border turn red.
                    meldung.Text = "⚠ " + Lizenz.Text(erg);
                    meldung.Foreground = new SolidColorBrush(Rot);
                    feld.BorderBrush = new SolidColorBrush(Rot);
                };
                frei.Click += (s, e) => pruefen();
                // Enter in the field runs the same check as the button.
                feld.KeyDown += (o, a) => { if (a.Key == Key.Return) { pruefen(); } };
                // Any edit clears the error and restores the normal border, so an old message
                // never sits next to new input.
                feld.TextChanged += (s, e) => { meldung.Text = ""; feld.BorderBrush = (Brush)this.Resources["FeldRand"]; };
                DockPanel zeile = new DockPanel();
                // The button is docked right and added first, so the text box added next takes the
                // rest of the row's width.
                DockPanel.SetDock(frei, Dock.Right);
                zeile.Children.Add(frei);
                zeile.Children.Add(feld);
                FrameworkElement schluesselfeld = Feld(T("Lizenzschlüssel"), zeile);
                schluesselfeld.Margin = new Thickness(0, 16, 0, 0);
                karte.Children.Add(schluesselfeld);
                karte.Children.Add(meldung);
                // The flag chooses between the two price texts and decides whether the buy button
                // is enabled and gets a click handler.
                bool kauflinkHat = !String.IsNullOrEmpty("https://overlay-app.example/kaufen");
                karte.Children.Add(Leise(kauflinkHat
                    ? T("Pro kostet {0} € einmalig, ohne Abo. Den Schlüssel bekommst du direkt nach dem Kauf per E-Mail.", 29)
                    : T("Pro kostet {0} € einmalig und ist noch nicht erhältlich. Bis dahin nutzt du Basic.", 29), 12.5));
                Button kaufen = new Button
                {
                    Content = T("Pro kaufen"),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    Margin = new Thickness(0, 10, 0, 0),
                    IsEnabled = kauflinkHat,
                    ToolTip = kauflinkHat ? null : T("Bald verfügbar")
                };
                // Lets the "Bald verfügbar" tooltip appear even while the button is disabled.
                ToolTipService.SetShowOnDisabled(kaufen, true);
                if (kauflinkHat)
                {
                    // The purchase page path depends on the language through Sprache.Webseite.
                    kaufen.Click += (s, e) => this.Oeffnen(Sprache.Webseite("/kaufen", "/en/buy"));
                }
                karte.Children.Add(kaufen);
                seite.Children.Add(this.Karte(T("Pro freischalten"), null, karte, false));
            }

            // Updates: Schalter, manuelle Prüfung, Versionshinweis
            StackPanel upd = new StackPanel();
            upd.Children.Add(new TextBlock { Text = T("Installiert: Version {0}", Produkt.Version), FontSize = 13.5, Margin = new Thickness(0, 0, 0, 4) });
            // updateStatus and updateJetzt are stored in fields so UpdateAnzeigen can recolour the
            // status and show the install button later; the button starts collapsed.
            updateStatus = StatusZeile();
            upd.Children.Add(updateStatus);
            WrapPanel aktionen = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
            updateJetzt = new Button { Content = T("Jetzt installieren"), Style = (Style)this.Resources["Primaer"], Margin = new Thickness(0, 0, 8, 0), Visibility = Visibility.Collapsed };
            updateJetzt.Click += (s, e) => UpdateJetzt();
            Button suchen = new Button { Content = T("Jetzt nach Updates suchen") };
            // In demo mode the manual check does nothing.
            suchen.Click += (s, e) => { if (!st.Demo) Aktualisierung.Suchen(); };
            aktionen.Children.Add(updateJetzt);
            aktionen.Children.Add(suchen);
            upd.Children.Add(aktionen);
            // The switch starts from the saved automaticUpdates value and writes each change back
            // through Aendern.
            upd.Children.Add(Schalter(T("Updates automatisch laden und beim nächsten Start einspielen"), st.Aktuell.automatischeUpdates, (bool v) => { st.Aendern(x => x.automatischeUpdates = v); }));
            upd.Children.Add(Leise(T("Updates sind digital signiert und kommen nur von overlay-app.example. {0} prüft Signatur und Prüfsumme, bevor etwas installiert wird. Die Abfrage überträgt nur deine IP-Adresse und die Programmversion.", "ValdeRel"), 11.5));
            seite.Children.Add(this.Karte(T("Version & Updates"), null, upd, false));

            // ---- was Basic und was Pro kann
            Grid vergleich = new Grid();
            vergleich.ColumnDefinitions.Add(new ColumnDefinition());
            // A fixed 18-pixel middle column separates the Basic list, which stays in default
            // column 0, from the Pro list placed in column 2.
            vergleich.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            vergleich.ColumnDefinitions.Add(new ColumnDefinition());
            vergleich.Children.Add(this.Liste(T("Basic (kostenlos)"), new string[]
            {
                T("6 Designs: Vaporis, Hyalin, Rastra, Folio, Cyano, Umbra"),
                T("jeden Monat ein Pro-Design gratis"),
                T("alle 5 Farbthemen"),
                T("Szenen Start, Pause und Ende mit Countdown (ruhig, ohne Animation)"),
                T("Live-Chat und Alerts, sanft ein- und ausgeblendet"),
                T("Twitch-Chat und -Alerts"),
                T("Ereignisse über TikFinity oder Streamer.bot")
            }, false));
            string preis = T("Pro ({0} € einmalig): alles aus Basic und dazu", 29);
            FrameworkElement pro = this.Liste(preis, new string[]
            {
                T("alle Animationen, Partikel und Effekte"),
                T("Live-Reaktion: Overlays reagieren auf Hype und Alerts"),
                T("alle Designs außer VIP"),
                T("eigene Farben"),
                T("Ingame-Overlay mit Webcam-Rahmen, Laufband und Uhr"),
                T("Hype-Meter"),
                T("YouTube und Kick"),
                T("OBS-Anbindung: Ein-Klick-Einrichtung, Szenen-Steuerung, Automatik und Dock")
            }, true);
            Grid.SetColumn(pro, 2);
            vergleich.Children.Add(pro);
            seite.Children.Add(this.Karte(T("Basic und Pro"), null, vergleich, false));
            return seite;
        }

        /// <summary>
        /// Asks for confirmation and returns on anything but OK. Only when JetztInstallieren
        /// reports true does it set beenden and close the window. On false it redraws the update
        /// display so the new state shows.
        /// </summary>
        private void UpdateJetzt()
        {
            if (MessageBox.Show(this, T("{0} wird für das Update kurz beendet und danach neu gestartet. Overlays in OBS sind dabei ein paar Sekunden offline. Jetzt installieren?", "ValdeRel"), "ValdeRel", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                return;
            }
            if (!Aktualisierung.JetztInstallieren())
            {
                UpdateAnzeigen();
                return;
            }
            beenden = true;
            Close();
        }

        /// <summary>
        /// Refreshes every update display: the header button, the status line on the license page,
        /// the install button and a one-time tray notice.
        /// </summary>
        private void UpdateAnzeigen()
        {
            // Kopfleiste: Hinweis auf ein bereites Update
            if (kopfUpdate != null)
            {
                // The header button only appears outside demo mode and when the state is Bereit.
                // Its tooltip shows the release notes when there are any, or a general ready text.
                bool bereit = !st.Demo && Aktualisierung.Zustand == Aktualisierung.Stand.Bereit;
                kopfUpdate.Visibility = bereit ? Visibility.Visible : Visibility.Collapsed;
                if (bereit)
                {
                    kopfUpdate.Content = T("Update {0} installieren", Aktualisierung.NeueVersion);
                    kopfUpdate.ToolTip = String.IsNullOrEmpty(Aktualisierung.Hinweise)
                        ? T("Geprüft und bereit. Ein Klick installiert es und startet neu.")
                        : T("Neu: {0}", Aktualisierung.Hinweise);
                }
            }
            // The header part above runs even when the license page has not been built; the rest
            // needs the status line.
            if (updateStatus == null) { return; }
            // Demo mode always shows the green "latest version" line and skips the real state.
            if (st.Demo)
            {
                Zeile(updateStatus, Gruen, T("Du hast die neueste Version"));
                return;
            }
            Aktualisierung.Stand stand = Aktualisierung.Zustand;
            // Colour by state: Aktuell green, Bereit neon, Fehler yellow, anything else grey.
            Color farbe = stand == Aktualisierung.Stand.Aktuell ? Gruen
                        : stand == Aktualisierung.Stand.Bereit ? NeonB
                        : stand == Aktualisierung.Stand.Fehler ? Gelb : Grau;
            // The state text depends on whether automatic updates are on; release notes are
            // appended only when an update is ready.
            string text = Aktualisierung.Text(st.Aktuell.automatischeUpdates);
            if (!String.IsNullOrEmpty(Aktualisierung.Hinweise) && stand == Aktualisierung.Stand.Bereit)
            {
                text += " · " + T("Neu: {0}", Aktualisierung.Hinweise);
            }
            Zeile(updateStatus, farbe, text);
            updateJetzt.Visibility = stand == Aktualisierung.Stand.Bereit ? Visibility.Visible : Visibility.Collapsed;
            // The tray notice appears only when an update is ready, a tray icon exists and the
            // version differs from gemeldetesUpdate. Storing the version means the same version is
            // announced once, while a newer one is announced again.
            if (stand == Aktualisierung.Stand.Bereit && tray != null && Aktualisierung.NeueVersion != gemeldetesUpdate)
            {
                // einmal je Version melden, nicht bei jedem Aufruf dieser Methode
                gemeldetesUpdate = Aktualisierung.NeueVersion;
                tray.ShowBalloonTip(5000, T("{0} {1} ist bereit", "ValdeRel", gemeldetesUpdate),
                    st.Aktuell.automatischeUpdates
                        ? T("Das Update wird beim nächsten Start eingespielt. Sofort: {0} öffnen und oben auf „Update installieren“ klicken.", "ValdeRel")
                        : T("Installieren: {0} öffnen und oben auf „Update installieren“ klicken.", "ValdeRel"), WForms.ToolTipIcon.None);
            }
        }

        /// <summary>
        /// Builds one comparison column: a title and a checkmark row for each point. neon switches
        /// the title to the gradient and the marks to the neon colour.
        /// </summary>
        private FrameworkElement Liste(string titel, string[] punkte, bool neon)
        {
            StackPanel spalte = new StackPanel();
            spalte.Children.Add(new TextBlock { Text = titel, FontSize = 13.5, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8),
                Foreground = neon ? (Brush)this.Resources["NeonVerlauf"] : System.Windows.Media.Brushes.White });
            foreach (string punkt in punkte)
            {
                // Each row docks a fixed 18-pixel checkmark on the left, and the point text fills
                // and wraps in the remaining width.
                DockPanel zeile = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
                TextBlock haken = new TextBlock { Text = "✓", FontSize = 12.5, Width = 18, Foreground = new SolidColorBrush(neon ? NeonB : Color.FromRgb(154, 160, 189)) };
                DockPanel.SetDock(haken, Dock.Left);
                zeile.Children.Add(haken);
                zeile.Children.Add(new TextBlock { Text = punkt, FontSize = 12.5, TextWrapping = TextWrapping.Wrap });
                spalte.Children.Add(zeile);
            }
            return spalte;
        }
    }
}

/*
 * Builds the first-run setup wizard of the studio window and the setup instructions for each
 * streaming program. OnboardingFlaeche builds a page for the current onbSchritt: a header with a
 * progress bar, a scroll area that OnbSchrittBauen fills, and a footer with back, next and later
 * buttons plus a save-status line. Steps that wait on outside events put an action in
 * onbAktualisieren. A shared DispatcherTimer runs that action every 0.7 seconds, so the page
 * follows changed settings without a rebuild. Text fields and design cards write through
 * st.Aendern and save at once with st.SpeichernJetzt. KarteProgramm and ProgrammAnleitung list the
 * steps for the chosen program, using the canvas size from Leinwand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Speech.Synthesis;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace ElraVel
{
    public partial class StudioFenster : Window
    {
        /// <summary>
        /// Ends the wizard, from either the last step's main button or the "later" button. It stops
        /// the timer so no refresh action keeps running against a page that is gone. It records
        /// completion, resets the stored step to 0 and saves at once. Only then does it rebuild and
        /// switch to the start view.
        /// </summary>
        private void OnbBeenden()
        {
            onboardingAn = false;
            // The timer only exists after OnboardingFlaeche has run once, so it can still be null
            // here.
            if (onbTakt != null) onbTakt.Stop();
            st.Aendern(x => { x.einstieg.fertig = true; x.einstieg.schritt = 0; });
            st.SpeichernJetzt();
            NeuAufbauen();
            Zeige("start");
        }

        /// <summary>
        /// Each call builds fresh controls for the current step. It also points onbGespeichert and
        /// onbAktualisieren at this new page, so older controls are no longer updated.
        /// </summary>
        private FrameworkElement OnboardingFlaeche()
        {
            DockPanel hülle = new DockPanel { Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x0d, 0x0e, 0x18)) };
            StackPanel kopf = new StackPanel { Margin = new Thickness(0, 18, 0, 10), MaxWidth = 720 };
            // The 7 steps run from 0 to OnbLetzter. Adding a step means raising OnbLetzter and
            // extending the switch in OnbSchrittBauen together.
            kopf.Children.Add(Leise(T("Schritt {0} von {1}", onbSchritt + 1, OnbLetzter + 1), 12));
            // The 1.0 forces floating-point division; integer division would give 0 on every step
            // but the last. With OnbLetzter at 6, step index 2 gives 3 / 7.0 ≈ 0.43.
            kopf.Children.Add(Balken((onbSchritt + 1) / (OnbLetzter + 1.0), NeonB));
            DockPanel.SetDock(kopf, Dock.Top);
            hülle.Children.Add(kopf);

            DockPanel fuss = new DockPanel { Margin = new Thickness(0, 10, 0, 18), MaxWidth = 720 };
            // The back button is hidden on step 0, so it can never ask OnbGehe for step -1.
            Button zurück = new Button { Content = T("Zurück"), MinWidth = 110, Visibility = onbSchritt > 0 ? Visibility.Visible : Visibility.Collapsed };
            zurück.Click += (a, b) => OnbGehe(onbSchritt - 1);
            DockPanel.SetDock(zurück, Dock.Left);
            // On the last step the label changes and a click finishes the wizard instead of
            // advancing. IsDefault lets Enter trigger it, unless step 1 has disabled it.
            Button weiter = new Button { Content = onbSchritt == OnbLetzter ? T("Los geht’s") : T("Weiter"), Style = (Style)Resources["Primaer"], MinWidth = 140, IsDefault = true };
            weiter.Click += (a, b) => { if (onbSchritt == OnbLetzter) OnbBeenden(); else OnbGehe(onbSchritt + 1); };
            // Both buttons dock right. The one added first sits outermost, so "next" ends up at
            // the far right and "later" to its left.
            DockPanel.SetDock(weiter, Dock.Right);
            fuss.Children.Add(zurück);
            fuss.Children.Add(weiter);
            // "Later" only appears before the last step. It finishes the wizard at once and skips
            // the remaining steps.
            if (onbSchritt < OnbLetzter)
            {
                Button später = new Button { Content = T("Später einrichten"), Margin = new Thickness(0, 0, 8, 0) };
                später.Click += (a, b) => OnbBeenden();
                DockPanel.SetDock(später, Dock.Right);
                fuss.Children.Add(später);
            }
            onbGespeichert = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 8, 0), TextTrimming = TextTrimming.CharacterEllipsis };
            // Added last among the footer items, so it fills the space left between the docked
            // buttons.
            fuss.Children.Add(onbGespeichert);
            DockPanel.SetDock(fuss, Dock.Bottom);
            hülle.Children.Add(fuss);

            StackPanel rand = new StackPanel { MaxWidth = 720, Margin = new Thickness(0, 8, 0, 8) };
            // Cleared before each build. Steps without a live status leave it null, so the timer
            // tick does nothing. Otherwise the previous step's action would keep updating controls
            // from an old page.
            onbAktualisieren = null;
            // The next button is passed in so step 1 can disable it while the name is blank.
            OnbSchrittBauen(rand, weiter);
            // Added after the top and bottom docks, so the scroll area takes the remaining center
            // of the DockPanel.
            hülle.Children.Add(new ScrollViewer { Content = rand, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(24, 0, 24, 0) });

            // The timer and its Tick handler are created only once. This keeps repeated rebuilds
            // from stacking handlers. The timer is restarted on every build and stopped in
            // OnbBeenden.
            if (onbTakt == null)
            {
                onbTakt = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.7) };
                onbTakt.Tick += (a, b) => { if (onbAktualisieren != null) onbAktualisieren(); };
            }
            onbTakt.Start();
            // Fills the save-status line right away instead of leaving it empty until the next
            // save.
            SpeicherAnzeige();
            return hülle;
        }

        private static TextBlock OnbTitel(string text)
        {
            return new TextBlock { Text = text, FontSize = 26, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 8) };
        }

        private TextBlock OnbText(string text)
        {
            TextBlock t = Leise(text, 14);
            t.Margin = new Thickness(0, 0, 0, 16);
            return t;
        }

        /// <summary>
        /// With ok set, adds a check-mark prefix and the green brush; otherwise the text is grey
        /// without a prefix.
        /// </summary>
        private TextBlock OnbStatus(string text, bool ok)
        {
            return new TextBlock
            {
                Text = (ok ? "✓ " : "") + text,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 0),
                Foreground = new SolidColorBrush(ok ? Gruen : System.Windows.Media.Color.FromRgb(169, 175, 203))
            };
        }

        /// <summary>
        /// Shows a null value as empty. Every text change passes the full text to setzen and then
        /// saves at once, so the saved state always includes the latest keystroke.
        /// </summary>
        private TextBox OnbFeld(string wert, int max, Action<string> setzen)
        {
            TextBox tb = new TextBox { Text = wert ?? "", MaxLength = max, FontSize = 16 };
            tb.TextChanged += (a, b) => { setzen(tb.Text); st.SpeichernJetzt(); };
            // On load, focuses the box and puts the caret at the end, so typing continues after
            // any prefilled value.
            tb.Loaded += (a, b) => { Keyboard.Focus(tb); tb.CaretIndex = tb.Text.Length; };
            return tb;
        }

        private void OnbSchrittBauen(StackPanel s, Button weiter)
        {
            // e is taken once per build. st.Aendern swaps in a new copy, so the refresh actions
            // below read st.Aktuell on each tick instead.
            Einstellungen e = st.Aktuell;
            // Any onbSchritt value above 5 falls through to the summary page in default.
            switch (onbSchritt)
            {
                case 0:
                    s.Children.Add(OnbTitel(T("Willkommen bei {0}", "GlowCast")));
                    s.Children.Add(OnbText(T("In wenigen Minuten sind deine Overlays startklar. Wir gehen das gemeinsam Schritt für Schritt durch.")));
                    s.Children.Add(OnbText(T("Du musst nichts speichern: Jede Eingabe sichert sich sofort selbst. Hörst du zwischendurch auf, geht es beim nächsten Start genau hier weiter.")));
                    // Picking a language sets it and rebuilds the window, so every T() text is
                    // produced again in the new language.
                    s.Children.Add(Feld(T("Sprache"), Chips(Sprache.Sprachen, Sprache.Namen, Sprache.Norm(e.sprache), v => { st.SpracheSetzen(v); NeuAufbauen(); }, false)));
                    break;

                case 1:
                    s.Children.Add(OnbTitel(T("Wie heißt du im Stream?")));
                    s.Children.Add(OnbText(T("Dein Name erscheint in allen Szenen. Das kannst du jederzeit ändern.")));
                    // The name of a fresh Einstellungen counts as "not entered", so the field
                    // starts empty instead of showing that default.
                    string nameWert = e.name == new Einstellungen().name ? "" : e.name;
                    // Clearing the field writes the default name back rather than an empty string;
                    // other input is trimmed. The comparisons here and in the summary step depend
                    // on this.
                    TextBox namenFeld = OnbFeld(nameWert, 40, v => st.Aendern(x => x.name = string.IsNullOrWhiteSpace(v) ? new Einstellungen().name : v.Trim()));
                    s.Children.Add(Feld(T("Dein Streamname"), namenFeld));
                    // "Next" stays disabled while the name is blank. This is checked once at build
                    // time and again on every text change.
                    weiter.IsEnabled = !string.IsNullOrWhiteSpace(nameWert);
                    namenFeld.TextChanged += (a, b) => weiter.IsEnabled = !string.IsNullOrWhiteSpace(namenFeld.Text);
                    break;

                case 2:
                    s.Children.Add(OnbTitel(T("Wo streamst du?")));
                    s.Children.Add(OnbText(T("Trag deinen Twitch-Kanal ein, dann kommen Chat und Alerts direkt an. Streamst du woanders, lass das Feld einfach leer.")));
                    // Each change stores the trimmed channel and sets aktiv to true, even when the
                    // field is emptied. The matching "twitch" social entry is only renamed for
                    // non-blank input, so clearing the field leaves its old name.
                    TextBox kanalFeld = OnbFeld(e.plattformen.twitch.kanal, 40, v =>
                        st.Aendern(x =>
                        {
                            x.plattformen.twitch.kanal = v.Trim();
                            x.plattformen.twitch.aktiv = true;
                            Social soc = x.socials.FirstOrDefault(y => y.plattform == "twitch");
                            if (soc != null && !string.IsNullOrWhiteSpace(v)) soc.name = v.Trim();
                        }));
                    s.Children.Add(Feld(T("Twitch-Kanalname (wie in twitch.tv/kanalname)"), kanalFeld));
                    // Placeholder whose content the refresh action swaps between the hint and the
                    // confirmation.
                    ContentControl platz = new ContentControl();
                    s.Children.Add(platz);
                    // Reads the settings on each timer tick, so the hint switches to the confirmation while
                    // the user types, without a rebuild.
                    Action aktualisiereKanal = () => platz.Content = string.IsNullOrWhiteSpace(st.Aktuell.plattformen.twitch.kanal)
                        ? Leise(T("Ohne Eintrag gehen Chat und Alerts aus — die Leinwand bleibt leer. Du kannst lossegeln; später findest du die Plattformen im Reiter „Plattformen“."), 12.5)
                        : OnbStatus(T("Gemerkt. Chat, Alerts und Statistik verbinden sich, sobald dein Stream läuft."), true);
                    onbAktualisieren = aktualisiereKanal;
                    aktualisiereKanal();
                    TextBlock kleiner = Leise(T("TikTok LIVE richtest du danach im Reiter „Plattformen“ ein. YouTube und Kick gehören zu Pro."), 12.5);
                    kleiner.Margin = new Thickness(0, 14, 0, 0);
                    s.Children.Add(kleiner);
                    break;

                case 3:
                    s.Children.Add(OnbTitel(T("Such dir einen Look aus")));
                    s.Children.Add(OnbText(T("Ein Klick ändert alle Overlays gleichzeitig. Hier siehst du die Designs, die in Basic dabei sind.")));
                    s.Children.Add(OnbDesigns());
                    break;

                case 4:
                    s.Children.Add(OnbTitel(T("Overlays in OBS holen")));
                    s.Children.Add(OnbText(T("Das geht auch in Streamlabs Desktop und jedem Programm mit Browser-Quellen.")));
                    s.Children.Add(Anleitung(T("So geht es, je Overlay einmal:"), new[]
                    {
                        T("Bei einem Overlay unten auf „Kopieren“ klicken."),
                        T("In OBS bei „Quellen“ auf das Plus klicken und „Browser“ wählen."),
                        T("Einen Namen eingeben, die Adresse einfügen, Breite 1920 und Höhe 1080 eintragen, fertig.")
                    }));
                    StackPanel ueb = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
                    // Only the three pages start, chat and alerts are offered here, picked by file
                    // name.
                    foreach (Seite seite in Seiten.Alle.Where(x => x.Datei == "start.html" || x.Datei == "chat.html" || x.Datei == "alerts.html"))
                        ueb.Children.Add(OverlayZeile(seite));
                    s.Children.Add(ueb);
                    if (Lizenz.ObsFrei) s.Children.Add(Leise(T("Mit Pro geht es schneller: Im Reiter „OBS“ legt GlowCast alle Szenen mit einem Klick an."), 12.5));
                    ContentControl statusOverlay = new ContentControl();
                    s.Children.Add(statusOverlay);
                    // Reads einstieg.overlays on every tick. This file never sets that flag; the
                    // status simply turns green whenever the stored settings report it.
                    Action aktualisiereOverlay = () => statusOverlay.Content = OnbStatus(st.Aktuell.einstieg.overlays ? T("✓ OBS hat ein Overlay von GlowCast geöffnet. So sieht das aus.") : T("Noch nichts bemerkt. Kopiere einmal eines und füge es in OBS ein, dann siehst du es hier angezeigt."), st.Aktuell.einstieg.overlays);
                    onbAktualisieren = aktualisiereOverlay;
                    aktualisiereOverlay();
                    break;

                case 5:
                    s.Children.Add(OnbTitel(T("Probier deinen ersten Alert aus")));
                    s.Children.Add(OnbText(T("Sieht dein Stream gerade gut aus? Schick dir einen Test-Alert. Er erscheint in OBS, deine Zuschauer sehen davon nichts, solange du offline bist.")));
                    WrapPanel aktionen = new WrapPanel();
                    Button testKnopf = new Button { Content = T("Test-Alert senden"), Style = (Style)Resources["Primaer"], MinWidth = 170, Margin = new Thickness(0, 0, 8, 8) };
                    // Sends a follow test alert for the twitch platform, then saves right away.
                    testKnopf.Click += (a, b) => { TestAlert("follow", "twitch"); st.SpeichernJetzt(); };
                    Button anschauen = new Button { Content = T("Im Browser ansehen"), MinWidth = 150, Margin = new Thickness(0, 0, 8, 8) };
                    // Opens the alerts page in demo mode. Without Premium, it adds lizenz=basic to
                    // the query.
                    anschauen.Click += (a, b) => Oeffnen(Basis() + "alerts.html?demo=1" + (Lizenz.Premium ? "" : "&lizenz=basic"));
                    aktionen.Children.Add(testKnopf);
                    aktionen.Children.Add(anschauen);
                    s.Children.Add(aktionen);
                    ContentControl statusAlert = new ContentControl();
                    s.Children.Add(statusAlert);
                    Action aktualisiereAlert = () => statusAlert.Content = OnbStatus(st.Aktuell.einstieg.testAlert ? T("✓ Toller Alert, oder? Der erscheint ab jetzt bei jedem Follow, Abo und Spendengeld.") : T("Noch keiner verschickt. Klick auf den Knopf, dann siehst du, wie das aussieht."), st.Aktuell.einstieg.testAlert);
                    onbAktualisieren = aktualisiereAlert;
                    aktualisiereAlert();
                    break;

                // The summary is built once from e and is not refreshed by the timer. Each line is
                // green only when its own condition holds.
                default:
                    s.Children.Add(OnbTitel(T("Du bist startklar")));
                    s.Children.Add(OnbText(T("Alles ist auf diesem PC gespeichert. Technik-Check und Probestream findest du im Reiter „Start“.")));
                    // Uses the same default-name comparison as step 1, so a cleared name shows as
                    // not entered.
                    bool hatNamen = e.name != new Einstellungen().name;
                    s.Children.Add(OnbStatus(hatNamen ? T("Name: {0}", e.name) : T("Name noch nicht eingetragen"), hatNamen));
                    bool hatPlattform = !string.IsNullOrWhiteSpace(e.plattformen.twitch.kanal);
                    s.Children.Add(OnbStatus(hatPlattform ? T("Twitch: {0}", e.plattformen.twitch.kanal) : T("Plattform noch nicht verbunden"), hatPlattform));
                    s.Children.Add(OnbStatus(e.einstieg.design ? T("Design ausgewählt") : T("Design: Standard"), e.einstieg.design));
                    s.Children.Add(OnbStatus(e.einstieg.overlays ? T("OBS verbunden") : T("OBS noch nicht verbunden"), e.einstieg.overlays));
                    s.Children.Add(OnbStatus(e.einstieg.testAlert ? T("Test-Alert verschickt") : T("Noch kein Test-Alert verschickt."), e.einstieg.testAlert));
                    // The trial offer appears only when ProbePhase.Moeglich is true. Otherwise a
                    // running trial gets a status line, and neither case shows nothing.
                    if (ProbePhase.Moeglich)
                    {
                        TextBlock probe = Leise(T("Hol dir {0} Tage lang alles, was Pro kann: jedes Design in voller Bewegung, Szenen per Klick, Spiele für deinen Chat. Gratis, ohne Konto und ohne Zahlungsdaten. Danach läuft GlowCast als Basic weiter, deine Einstellungen bleiben.", 7), 12.5);
                        probe.Margin = new Thickness(0, 22, 0, 0);
                        s.Children.Add(probe);
                        s.Children.Add(ProbeKnopf());
                    }
                    else if (ProbePhase.Aktiv)
                    {
                        s.Children.Add(OnbStatus(T("Dein Pro-Test läuft"), true));
                    }
                    break;
            }
        }

        /// <summary>
        /// Shows the basic variants and, for users without Premium, adds this month's variant if it
        /// is not already among them. Variants missing from Einstellungen.Varianten are skipped.
        /// The found index also selects the name in VariantenNamen, so both arrays must stay in the
        /// same order.
        /// </summary>
        private FrameworkElement OnbDesigns()
        {
            WrapPanel felder = new WrapPanel();
            List<string> zeigen = Lizenz.BasicVarianten.ToList();
            string monatsdesign = Lizenz.VarianteDesMonats();
            if (!Lizenz.Premium && !zeigen.Contains(monatsdesign)) zeigen.Add(monatsdesign);
            foreach (string v in zeigen)
            {
                int nr = Array.IndexOf(Einstellungen.Varianten, v);
                if (nr < 0)
                {
                    continue;
                }
                Image bild = new Image
                {
                    Width = 208,
                    Height = 117,
                    Stretch = Stretch.UniformToFill,
                    Clip = new RectangleGeometry(new Rect(0, 0, 208, 117), 8, 8)
                };
                // When the preview bytes are null, or decoding throws and the catch below swallows
                // it, the card keeps an empty image instead of breaking the page.
                byte[] daten = VorschauBild(v);
                try
                {
                    if (daten != null)
                    {
                        BitmapImage bi = new BitmapImage();
                        bi.BeginInit();
                        // OnLoad reads the whole stream during EndInit, so the MemoryStream is not
                        // needed afterwards. 416 is twice the 208-pixel display width. Freeze
                        // makes the bitmap immutable.
                        bi.CacheOption = BitmapCacheOption.OnLoad;
                        bi.DecodePixelWidth = 416;
                        bi.StreamSource = new MemoryStream(daten);
                        bi.EndInit();
                        bi.Freeze();
                        bild.Source = bi;
                    }
                }
                catch (Exception) { }
                StackPanel stapel = new StackPanel();
                stapel.Children.Add(bild);
                stapel.Children.Add(new TextBlock { Text = T(VariantenNamen[nr]), FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(2, 6, 0, 2) });
                // The "free this month" tag marks only a monthly variant that is not a basic one.
                // Premium users never see it, because for them the monthly variant is only listed
                // when it is already basic.
                if (v == monatsdesign && !Lizenz.BasicVarianten.Contains(v))
                {
                    TextBlock gratis = Leise(T("Diesen Monat gratis"), 11);
                    gratis.Margin = new Thickness(2, 0, 0, 2);
                    stapel.Children.Add(gratis);
                }
                // The selected variant gets a gradient border of width 2 and a brighter
                // background.
                bool aktiv = st.Aktuell.variante == v;
                Border karte = new Border
                {
                    Child = stapel,
                    Padding = new Thickness(7),
                    Margin = new Thickness(0, 0, 10, 10),
                    CornerRadius = new CornerRadius(12),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    BorderBrush = aktiv ? (Brush)Resources["NeonVerlauf"] : Widgets.Glas.Weiss(28),
                    BorderThickness = new Thickness(aktiv ? 2 : 1),
                    Background = Widgets.Glas.Weiss(aktiv ? (byte)22 : (byte)6)
                };
                // A click stores the variant and sets the design flag, saves, and rebuilds so the
                // highlight moves to the clicked card.
                karte.MouseLeftButtonUp += delegate (object se, System.Windows.Input.MouseButtonEventArgs ev)
                {
                    st.Aendern(x => { x.variante = v; x.einstieg.design = true; });
                    st.SpeichernJetzt();
                    NeuAufbauen();
                };
                felder.Children.Add(karte);
            }
            return felder;
        }

        /// <summary>
        /// Updates the footer label and the header label from Speicher; either may be absent. A
        /// save error takes precedence in both labels.
        /// </summary>
        private void SpeicherAnzeige()
        {
            string fehler = Speicher.Fehler;
            if (onbGespeichert != null)
            {
                // Shows, in order of priority: the error, then the last save time as HH:mm:ss,
                // then a generic "saves automatically".
                onbGespeichert.Text = fehler != null ? T("Speichern klappt gerade nicht, wird wiederholt …")
                    : Speicher.ZuletztGespeichert is DateTime zeit ? T("✓ Gespeichert um {0}", zeit.ToString("HH:mm:ss"))
                    : T("Speichert automatisch");
                onbGespeichert.Foreground = new SolidColorBrush(fehler != null ? Rot : Gruen);
            }
            if (kopfSpeicher != null)
            {
                // The header line is hidden unless there is an error (red) or a restore from
                // backup (yellow).
                string text = fehler != null ? T("Speichern klappt gerade nicht, wird wiederholt …")
                    : Speicher.Wiederhergestellt ? T("Einstellungen aus der Sicherung wiederhergestellt")
                    : null;
                kopfSpeicher.Text = text ?? "";
                kopfSpeicher.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
                kopfSpeicher.Foreground = new SolidColorBrush(fehler != null ? Rot : Gelb);
            }
        }

        /// <summary>
        /// Only the format "hoch" gives the portrait size; any other value, null included, gives
        /// landscape.
        /// </summary>
        private string Leinwand()
        {
            return st.Aktuell.format == "hoch" ? "1080 × 1920" : "1920 × 1080";
        }

        private int[] LeinwandMass()
        {
            // Returns width then height, following the same rule as Leinwand.
            return st.Aktuell.format == "hoch" ? new[] { 1080, 1920 } : new[] { 1920, 1080 };
        }

        /// <summary>
        /// Picking a program stores it and redraws only this card's instructions, not the whole
        /// window. zeige fills the initial content.
        /// </summary>
        private UIElement KarteProgramm()
        {
            ContentControl inhalt = new ContentControl();
            Action zeige = () => inhalt.Content = ProgrammAnleitung(st.Aktuell.programm);
            StackPanel s = new StackPanel();
            s.Children.Add(Feld(T("Dein Streaming-Programm"), Chips(Einstellungen.Programme, ProgrammNamen, st.Aktuell.programm, v =>
            {
                st.Aendern(x => x.programm = v);
                inhalt.Content = ProgrammAnleitung(v);
            }, false)));
            zeige();
            s.Children.Add(inhalt);
            return Karte(T("So kommt ein Overlay in dein Streaming-Programm"), T("Funktioniert mit jedem Programm, das Browser-Quellen kann"), s, false);
        }

        /// <summary>
        /// Any program key not listed below gets the default steps. The canvas size text is read
        /// once, when the instructions are built.
        /// </summary>
        private UIElement ProgrammAnleitung(string programm)
        {
            StackPanel s = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            string leinwand = Leinwand();
            Action<string[]> schritte = liste =>
            {
                // Numbers the steps from 1 through i + 1; for example, three entries become 1, 2
                // and 3.
                for (int i = 0; i < liste.Length; i++) s.Children.Add(Schritt((i + 1).ToString(), liste[i]));
            };
            switch (programm)
            {
                case "streamlabs":
                    schritte(new[]
                    {
                        T("Bei einem Overlay unten auf „Kopieren“ klicken."),
                        T("In Streamlabs Desktop: bei „Quellen“ auf + → „Browserquelle“ (Browser Source) → Hinzufügen."),
                        T("Die Adresse bei „URL“ einfügen, Breite und Höhe {0} eintragen, fertig.", leinwand)
                    });
                    s.Children.Add(Hinweis(T("Mit Pro legt GlowCast alle Szenen und Quellen in Streamlabs mit einem Klick an: Reiter „OBS“ → „Streamlabs Desktop“.")));
                    break;

                // Gives no size in these steps, since the first step switches the format to
                // portrait.
                case "tiktok":
                    schritte(new[]
                    {
                        T("Unter „Design“ das Format auf „Hochformat 9:16“ stellen."),
                        T("Bei einem Overlay unten auf „Kopieren“ klicken."),
                        T("In TikTok LIVE Studio: bei den Quellen auf + → „Link“ → die Adresse einfügen.")
                    });
                    s.Children.Add(Hinweis(T("Zeigt TikTok LIVE Studio eine Link-Quelle zu klein oder gar nicht an, streamst du mit OBS und dem TikTok-Streamschlüssel. Dort klappt alles inklusive Ein-Klick-Einrichtung.")));
                    break;

                case "meld":
                    schritte(new[]
                    {
                        T("Bei einem Overlay unten auf „Kopieren“ klicken."),
                        T("In Meld Studio: in der Ebenenliste der Szene auf + → „Browser“."),
                        T("Im Inspektor die Adresse bei „URL“ einfügen und die Größe auf {0} setzen.", leinwand)
                    });
                    break;

                case "prism":
                    schritte(new[]
                    {
                        T("Bei einem Overlay unten auf „Kopieren“ klicken."),
                        T("In PRISM Live Studio: bei den Quellen auf + → Browser- bzw. Web-Quelle wählen."),
                        T("Die Adresse einfügen, Breite und Höhe {0} eintragen.", leinwand)
                    });
                    break;

                case "andere":
                    schritte(new[]
                    {
                        T("Bei einem Overlay unten auf „Kopieren“ klicken."),
                        T("Im Programm eine Browser- oder Webseiten-Quelle hinzufügen (XSplit: „Webseite“, vMix: Input „Web Browser“)."),
                        T("Die Adresse einfügen, Größe {0}, Hintergrund durchsichtig lassen.", leinwand)
                    });
                    s.Children.Add(Leise(T("Cloud-Studios im Browser (z. B. StreamYard) können Overlays auf deinem PC nicht erreichen."), 11.5));
                    break;

                default:
                    schritte(new[]
                    {
                        T("Bei einem Overlay unten auf „Kopieren“ klicken."),
                        T("In OBS: bei „Quellen“ auf + → „Browser“ → Namen vergeben → OK."),
                        T("Die Adresse bei „URL“ einfügen, Breite und Höhe {0} eintragen, OK.", leinwand)
                    });
                    s.Children.Add(Hinweis(T("Ton: Damit die Alert-Töne zu hören sind, in den Eigenschaften der Browserquelle (bei alerts.html) „Audio über OBS steuern“ anhaken. Die Lautstärke regelst du dann im OBS-Audiomixer.")));
                    break;
            }
            // An empty Border used as an 8-pixel spacer before the closing tip.
            s.Children.Add(new Border { Height = 8 });
            s.Children.Add(Leise(T("Tipp: Der Hintergrund ist durchsichtig. Szenen (Start, Pause, Ende) bringen ihren eigenen Hintergrund mit. {0} muss laufen, solange du streamst.", "GlowCast"), 12));
            return s;
        }
    }
}

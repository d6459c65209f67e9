/*
 * Builds the studio window's shared building blocks and refreshes its live status display.
 * StatusAktualisieren reads shared state from st and Zentrale and shows either fixed demo values
 * or the live server, platform, hype, session and countdown figures; it then runs UpdateAnzeigen,
 * every registered laufendeAnzeigen callback and ObsStatusAktualisieren, in that order. The
 * factory helpers return ready-made cards, badges, hint boxes, inputs, chips and copy fields, and
 * they hand user changes back through setter delegates. Text inputs wait 350 ms after the last
 * keystroke before passing the text on. Tray builds the tray menu, and TrayTexte then fills in its
 * texts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Media;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace ElraVel
{
    public partial class StudioFenster : Window
    {
        // ── Aktualisierung ──────────────────────────────────────
        private void StatusAktualisieren()
        {
            // Nothing is refreshed while sServer is null, including the session line, the
            // countdown and the callbacks at the end, so the status widgets must exist before this
            // method does any work.
            if (sServer == null) return;
            if (st.Demo)
            {
                // Demo mode shows fixed values that do not depend on real connections; Kick shows
                // a yellow connecting state only when Lizenz.KickFrei is set and a grey "Pro"
                // otherwise.
                sServer.Setzen(Gruen, "localhost:7373");
                sTwitch.Setzen(Gruen, T("verbunden"));
                sYouTube.Setzen(Grau, T("aus"));
                sKick.Setzen(Lizenz.KickFrei ? Gelb : Grau, Lizenz.KickFrei ? T("verbindet …") : "Pro");
                Zeile(twitchStatus, Gruen, T("verbunden mit #{0}", "streamername"));
                Zeile(ytStatus, Grau, T("aus"));
                Zeile(kickStatus, Gelb, T("verbindet …"));
                // With wert 64 the hype line reads stage 4, because 1 + 64 / 20 = 4 in integer
                // division, and the bar fills 64 % of its width.
                HypeZeigen(64, 3);
            }
            else
            {
                var server = st.Server;
                // The server dot is green when it runs and SeitenDa is true, yellow when it runs
                // without SeitenDa, and red otherwise; the red text says no free port only when
                // the server recorded a Fehler.
                if (server != null && server.Laeuft)
                    sServer.Setzen(server.SeitenDa ? Gruen : Gelb, "localhost:" + server.Port);
                else
                    sServer.Setzen(Rot, server != null && server.Fehler != null ? T("kein Port frei") : T("aus"));
                Anzeigen(st.Twitch, sTwitch, twitchStatus);
                Anzeigen(st.YouTube, sYouTube, ytStatus);
                Anzeigen(st.Kick, sKick, kickStatus);
                // With no server object, 0 connected overlays is shown.
                HypeZeigen(Zentrale.Hype.Wert, server != null ? server.ClientAnzahl : 0);
                // Adressen folgen Port und Sitzung von selbst
                foreach (var feld in adressFelder)
                {
                    // Each address field keeps its path suffix in Tag, so it follows Basis() when
                    // the port or session changes; the text is written only when it differs, so an
                    // unchanged field is not touched on every refresh.
                    string soll = Basis() + feld.Tag;
                    if (feld.Text != soll) feld.Text = soll;
                }
            }

            if (sitzungInfo != null)
            {
                // Demo mode pretends the session started 83 minutes ago with 9 highlights; a live
                // session without a start time shows "not started" and adds the count only when it
                // is above zero.
                DateTimeOffset? start = st.Demo ? DateTimeOffset.Now.AddMinutes(-83) : Zentrale.Sitzung.Start;
                int anzahl = st.Demo ? 9 : Zentrale.Sitzung.Anzahl;
                sitzungInfo.Text = start.HasValue
                    ? T("läuft seit {0} Uhr", Uhrzeit(start.Value)) + (start.Value.Date != DateTimeOffset.Now.Date ? " (" + Datum(start.Value) + ")" : "")
                        + " · " + (anzahl == 1 ? T("1 Highlight") : T("{0} Highlights", anzahl))
                    : T("noch nicht gestartet") + (anzahl > 0 ? " · " + T("{0} Highlights", anzahl) : "");
            }

            // Countdown-Ziel im Studio
            if (countdownInfo != null)
            {
                // The target is parsed with the invariant culture; a null, empty or unparsable
                // countdownZiel falls through to the "no target set" text.
                if (DateTimeOffset.TryParse(st.Aktuell.countdownZiel, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out DateTimeOffset ziel))
                {
                    // Minutes are not wrapped into hours: 90 minutes 30 seconds left shows as
                    // 90:30, and any value at or below zero seconds shows as expired.
                    TimeSpan rest = ziel - DateTimeOffset.Now;
                    // The day label compares the target's local date with today and tomorrow and
                    // falls back to the formatted date for any other day.
                    string tag = ziel.ToLocalTime().Date == DateTime.Today ? T("heute")
                        : ziel.ToLocalTime().Date == DateTime.Today.AddDays(1) ? T("morgen") : Datum(ziel);
                    countdownInfo.Text = T("Ziel: {0} {1} Uhr", tag, Uhrzeit(ziel)) + " · "
                        + (rest.TotalSeconds > 0 ? T("noch {0} Min", (int)rest.TotalMinutes + ":" + rest.Seconds.ToString("00")) : T("abgelaufen"));
                }
                else countdownInfo.Text = T("Noch kein Ziel gesetzt");
            }

            // These follow-up refreshes run after the fields above, on every call that gets past
            // the sServer check, in demo mode too.
            UpdateAnzeigen();
            foreach (var a in laufendeAnzeigen) a();
            ObsStatusAktualisieren();
        }

        private void HypeZeigen(int wert, int overlays)
        {
            // Nothing happens until hypeText exists.
            if (hypeText == null) return;
            // The stage is capped at 5: values 0–19 give 1, 20–39 give 2, and 80 and above all
            // give 5.
            hypeText.Text = T("Hype: {0} / 100 · Stufe {1}", wert, Math.Min(5, 1 + wert / 20));
            double breite = ((FrameworkElement)hypeBalken.Parent).ActualWidth;
            // Before the first layout pass the parent's width is 0, so 600 is used; with that
            // width a value of 50 gives a 300-wide bar.
            if (breite <= 0) breite = 600;
            hypeBalken.Width = breite * wert / 100.0;
            overlayZahl.Text = overlays == 1 ? T("1 Overlay verbunden") : T("{0} Overlays verbunden", overlays);
        }

        private void Anzeigen(Anbindung a, StatusPunkt p, TextBlock zeile)
        {
            // Verbunden maps to green, Verbindet to yellow and Fehler to red; any other state
            // counts as off and is grey.
            Color farbe = a.Zustand == Zustand.Verbunden ? Gruen : a.Zustand == Zustand.Verbindet ? Gelb
                : a.Zustand == Zustand.Fehler ? Rot : Grau;
            string wort = a.Zustand == Zustand.Verbunden ? T("verbunden") : a.Zustand == Zustand.Verbindet ? T("verbindet …")
                : a.Zustand == Zustand.Fehler ? T("Problem") : T("aus");
            p.Setzen(farbe, wort);
            // The detail line uses the connection's own StatusText and appends the message count
            // only when the connection is up and at least one message has arrived.
            Zeile(zeile, farbe, a.StatusText + (a.Zustand == Zustand.Verbunden && a.Nachrichten > 0 ? " · " + T("{0} Nachrichten", a.Nachrichten) : ""));
        }

        private static void Zeile(TextBlock t, Color c, string text)
        {
            // A missing text block is skipped, so callers can pass fields that have not been built
            // yet.
            if (t == null) return;
            t.Text = "● " + text;
            // Grey is swapped for the lighter muted tone used by Leise, so grey text stays
            // readable; the other colours are used as given.
            t.Foreground = new SolidColorBrush(c == Grau ? Color.FromRgb(154, 160, 189) : c);
        }

        /// <summary>
        /// A vertical stack with a 4-unit top margin.
        /// </summary>
        private static StackPanel Stapel() { return new StackPanel { Margin = new Thickness(0, 4, 0, 0) }; }

        // ── Zutaten ─────────────────────────────────────────────
        private Border Karte(string titel, string unter, UIElement koerper, bool premium = false)
        {
            // The card header holds the title, an optional Pro badge, and then either a yellow
            // "experimental" tag when unter is exactly "EXPERIMENTELL", or the muted subtitle when
            // unter is any other non-null text; the body goes below the header.
            var stapel = new StackPanel();
            var kopf = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            kopf.Children.Add(new TextBlock { Text = titel, FontSize = 15.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            if (premium)
            {
                var marke = PremiumMarke();
                marke.Margin = new Thickness(10, 0, 0, 0);
                kopf.Children.Add(marke);
            }
            if (unter == "EXPERIMENTELL")
            {
                kopf.Children.Add(new Border
                {
                    Margin = new Thickness(10, 0, 0, 0),
                    CornerRadius = new CornerRadius(6),
                    Background = new SolidColorBrush(Color.FromArgb(48, Gelb.R, Gelb.G, Gelb.B)),
                    BorderBrush = new SolidColorBrush(Gelb),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(7, 1, 7, 2),
                    Child = new TextBlock
                    {
                        Text = T("experimentell"), FontSize = 11,
                        Foreground = new SolidColorBrush(Gelb), FontWeight = FontWeights.SemiBold
                    }
                });
            }
            else if (unter != null)
            {
                var untertitel = Leise(unter, 12);
                untertitel.Margin = new Thickness(10, 2, 0, 0);
                untertitel.VerticalAlignment = VerticalAlignment.Center;
                kopf.Children.Add(untertitel);
            }
            stapel.Children.Add(kopf);
            stapel.Children.Add(koerper);
            // The card background is a top-to-bottom white gradient that fades from alpha 22 to 7,
            // with a translucent white border.
            return new Border
            {
                Child = stapel,
                Margin = new Thickness(0, 0, 0, 14),
                Padding = new Thickness(20, 16, 20, 18),
                CornerRadius = new CornerRadius(16),
                Background = new LinearGradientBrush(Color.FromArgb(22, 255, 255, 255), Color.FromArgb(7, 255, 255, 255), 90),
                BorderBrush = Widgets.Glas.Weiss(28),
                BorderThickness = new Thickness(1)
            };
        }

        private Border PremiumMarke()
        {
            // The badge border takes its brush from the window resource "NeonVerlauf"; the "Pro"
            // label is not passed through T.
            return new Border
            {
                CornerRadius = new CornerRadius(6),
                Background = new SolidColorBrush(Color.FromArgb(208, 23, 18, 48)),
                BorderBrush = (Brush)Resources["NeonVerlauf"],
                BorderThickness = new Thickness(1),
                Padding = new Thickness(7, 1, 7, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "Pro", FontSize = 11, FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(230, 221, 255))
                }
            };
        }

        private Border MonatsMarke()
        {
            // Has the same shape and padding as PremiumMarke, but gold colours and a translated
            // "free this month" label.
            return new Border
            {
                CornerRadius = new CornerRadius(6),
                Background = new SolidColorBrush(Color.FromArgb(224, 42, 32, 8)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(255, 201, 64)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(7, 1, 7, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = T("Diesen Monat gratis"), FontSize = 11, FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(255, 227, 154))
                }
            };
        }

        private Border DropMarke()
        {
            // Has the same shape again, in cyan taken from NeonB, with a translated seasonal-drop
            // label.
            return new Border
            {
                CornerRadius = new CornerRadius(6),
                Background = new SolidColorBrush(Color.FromArgb(224, 8, 34, 42)),
                BorderBrush = new SolidColorBrush(NeonB),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(7, 1, 7, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = T("Saison-Drop · gratis"), FontSize = 11, FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(168, 246, 255))
                }
            };
        }

        private string StufeText()
        {
            // A licence key wins over a running trial; during the trial, 1 remaining day uses the
            // singular text, and without a key or trial the tier is "Basic".
            if (Lizenz.Schluessel != null) return "Pro";
            if (ProbePhase.Aktiv)
                return ProbePhase.RestTage == 1
                    ? T("Pro-Test · noch 1 Tag")
                    : T("Pro-Test · noch {0} Tage", ProbePhase.RestTage);
            return "Basic";
        }

        private Button ProbeKnopf()
        {
            var knopf = new Button
            {
                Content = T("Pro {0} Tage gratis testen", 7),
                Style = (Style)Resources["Primaer"],
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(0, 10, 8, 0), MinWidth = 210
            };
            // State is saved right away only when ProbePhase.Starten reports that the trial
            // actually started.
            knopf.Click += (s, e) => { if (ProbePhase.Starten()) st.SpeichernJetzt(); };
            return knopf;
        }

        private FrameworkElement PremiumSperre(string text)
        {
            var stapel = new StackPanel();
            stapel.Children.Add(Leise(text, 12.5));
            // Offers the 7-day trial while a trial is still possible; otherwise the button opens
            // the licence page through Zeige("lizenz").
            if (ProbePhase.Moeglich) stapel.Children.Add(ProbeKnopf());
            else
            {
                var knopf = new Button { Content = T("Pro freischalten"), Style = (Style)Resources["Primaer"],
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
                knopf.Click += (s, e) => Zeige("lizenz");
                stapel.Children.Add(knopf);
            }
            return stapel;
        }

        private static TextBlock Leise(string text, double groesse = 12)
        {
            return new TextBlock
            {
                Text = text, FontSize = groesse, TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromRgb(154, 160, 189))
            };
        }

        private static TextBlock StatusZeile()
        {
            // An empty status line that is filled in later through Zeile.
            return new TextBlock { FontSize = 12.5, Margin = new Thickness(0, 2, 0, 8), TextWrapping = TextWrapping.Wrap };
        }

        private Border Hinweis(string text)
        {
            // A cyan hint box derived from NeonB, with alpha 24 for the fill and 64 for the
            // border, and an 8-unit top margin.
            return new Border
            {
                Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(12, 9, 12, 10),
                CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(Color.FromArgb(24, NeonB.R, NeonB.G, NeonB.B)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(64, NeonB.R, NeonB.G, NeonB.B)),
                BorderThickness = new Thickness(1),
                Child = new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(Color.FromRgb(207, 246, 255)) }
            };
        }

        private Border Warnung(string text)
        {
            // The red counterpart of Hinweis, without a top margin.
            return new Border
            {
                Padding = new Thickness(12, 7, 12, 8), CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(Color.FromArgb(36, Rot.R, Rot.G, Rot.B)),
                BorderBrush = new SolidColorBrush(Rot), BorderThickness = new Thickness(1),
                Child = new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap }
            };
        }

        // Ja/Nein-Frage als Dialog; Warnung dagegen ist ein roter Hinweis im Fenster.
        private MessageBoxResult Frage(string text)
        {
            // The dialog is owned by this window, so it stays in front of it, and returns Yes or
            // No.
            return MessageBox.Show(this, text, "GlowCast", MessageBoxButton.YesNo, MessageBoxImage.Question);
        }

        private FrameworkElement Schritt(string nr, string text)
        {
            // The numbered circle is docked on the left, and the text added last fills the
            // remaining width.
            var zeile = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var kreis = new Border
            {
                Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
                Background = (Brush)Resources["NeonVerlauf"],
                Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock { Text = nr, FontSize = 12, FontWeight = FontWeights.Bold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            DockPanel.SetDock(kreis, Dock.Left);
            zeile.Children.Add(kreis);
            zeile.Children.Add(new TextBlock { Text = text, FontSize = 13, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
            return zeile;
        }

        private FrameworkElement Anleitung(string titel, string[] schritte)
        {
            var stapel = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            stapel.Children.Add(new TextBlock { Text = titel, FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
            // Steps are numbered from 1 in array order.
            for (int i = 0; i < schritte.Length; i++) stapel.Children.Add(Schritt((i + 1).ToString(), schritte[i]));
            return stapel;
        }

        private static FrameworkElement Feld(string label, UIElement element)
        {
            // Puts a small muted label above the element with 5 units of space.
            var stapel = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            stapel.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(180, 186, 214)), Margin = new Thickness(0, 0, 0, 5) });
            stapel.Children.Add(element);
            return stapel;
        }

        private static Grid Zeile2(UIElement a, UIElement b)
        {
            // Two equal star-sized columns with a fixed 14-unit gap; a stays in column 0 by
            // default.
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.Children.Add(a);
            Grid.SetColumn(b, 2);
            g.Children.Add(b);
            return g;
        }

        private static Grid Zeile3(UIElement a, UIElement b, UIElement c)
        {
            var g = new Grid();
            // Creates five columns, where the even indices 0, 2 and 4 are equal content columns
            // and the odd ones are 14-unit gaps.
            for (int i = 0; i < 5; i++)
            {
                g.ColumnDefinitions.Add(i % 2 == 0 ? new ColumnDefinition() : new ColumnDefinition { Width = new GridLength(14) });
            }
            g.Children.Add(a);
            Grid.SetColumn(b, 2);
            g.Children.Add(b);
            Grid.SetColumn(c, 4);
            g.Children.Add(c);
            return g;
        }

        private DispatcherTimer Verzoegert(Action a)
        {
            // The timer is created stopped and stops itself on its first tick, so each Start
            // produces at most one call, 350 ms later.
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            t.Tick += (s, e) => { t.Stop(); a(); };
            return t;
        }

        private TextBox Eingabe(string wert, int max, Action<string> setzen = null)
        {
            // A null value starts as empty text, and MaxLength limits typed input to max
            // characters.
            var tb = new TextBox { Text = wert ?? "", MaxLength = max };
            var verzoegerung = Verzoegert(() => setzen?.Invoke(tb.Text));
            // Every change restarts the delay, so the setter runs once the typing has paused for
            // 350 ms rather than on each keystroke.
            tb.TextChanged += (s, e) => { verzoegerung.Stop(); verzoegerung.Start(); };
            // Leaving the field flushes a pending value at once; if no delay is running the setter
            // is not called, so the same text is not sent twice.
            tb.LostKeyboardFocus += (s, e) => { if (verzoegerung.IsEnabled) { verzoegerung.Stop(); setzen?.Invoke(tb.Text); } };
            return tb;
        }

        private FrameworkElement Kopierfeld(string text, bool mehrzeilig = false)
        {
            var eltern = new DockPanel();
            var knopf = new Button { Content = T("Kopieren"), Style = (Style)Resources["Primaer"], Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top, MinWidth = 92 };
            // The field is read-only and in Consolas; in multiline mode it wraps and accepts line
            // breaks.
            var tb = new TextBox { Text = text, IsReadOnly = true, FontFamily = new FontFamily("Consolas"), FontSize = 12.5, TextWrapping = mehrzeilig ? TextWrapping.Wrap : TextWrapping.NoWrap, AcceptsReturn = mehrzeilig };
            // The button copies the field's current text at click time.
            knopf.Click += (s, e) => Kopieren(knopf, tb.Text);
            DockPanel.SetDock(knopf, Dock.Right);
            eltern.Children.Add(knopf);
            eltern.Children.Add(tb);
            return eltern;
        }

        private void Kopieren(Button b, string text)
        {
            bool ok = false;
            // Die Zwischenablage ist manchmal kurz von einem anderen Prozess gesperrt.
            for (int i = 0; i < 3 && !ok; i++)
            {
                // Up to three attempts are made, and each failed attempt waits 60 ms on the
                // calling thread before the next one.
                try { System.Windows.Clipboard.SetText(text); ok = true; }
                catch (Exception) { System.Threading.Thread.Sleep(60); }
            }
            object alt = b.Content;
            // The clipboard is still set, but while the confirmation text is showing no second
            // timer starts; otherwise "copied" would be captured as the text to restore and would
            // stay on the button.
            if (alt as string == T("Kopiert ✓")) return;
            b.Content = ok ? T("Kopiert ✓") : T("Fehler");
            // The button shows the result for 1.6 seconds and then gets its previous content back.
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.6) };
            t.Tick += (s, e) => { t.Stop(); b.Content = alt; };
            t.Start();
        }

        // Vorschau in der Oberflächensprache, wenn eine da ist.
        internal static byte[] VorschauBild(string v)
        {
            // For language "en" and variant v this first reads varianten/v/vorschau-en.jpg;
            // German, or a null result, falls back to varianten/v/vorschau.png.
            byte[] x = Sprache.Aktuell != "de" ? WebPaket.Lesen("varianten/" + v + "/vorschau-" + Sprache.Aktuell + ".jpg") : null;
            return x ?? WebPaket.Lesen("varianten/" + v + "/vorschau.png");
        }

        private WrapPanel Chips(string[] werte, string[] namen, string aktuell, Action<string> setzen, bool klein = false)
        {
            var panel = new WrapPanel();
            // Each call takes a new group name from the gruppe counter, so separate chip rows do
            // not uncheck each other; namen must be at least as long as werte.
            string gruppenName = "g" + gruppe++;
            for (int i = 0; i < werte.Length; i++)
            {
                string v = werte[i];
                // Only the chip whose value equals aktuell starts checked; with a null aktuell
                // none is checked.
                var b = new RadioButton { Content = namen[i], GroupName = gruppenName, IsChecked = v == aktuell, Style = (Style)Resources["Chip"] };
                if (klein)
                {
                    b.Padding = new Thickness(9, 4, 9, 4);
                    b.FontSize = 11.5;
                    b.Margin = new Thickness(0, 0, 4, 4);
                }
                b.Checked += (s, e) => setzen(v);
                if (aktuell == null)
                    b.PreviewMouseLeftButtonUp += (s, e) => { if (b.IsChecked == true) setzen(v); };
                panel.Children.Add(b);
            }
            return panel;
        }

        private static CheckBox Schalter(string text, bool wert, Action<bool> setzen)
        {
            // The initial state is set before the handlers are attached, so building the box does
            // not call the setter.
            var cb = new CheckBox { Content = text, IsChecked = wert, Margin = new Thickness(0, 0, 0, 12) };
            cb.Checked += (s, e) => setzen(true);
            cb.Unchecked += (s, e) => setzen(false);
            return cb;
        }

        private Zahlfeld NeuesZahlfeld(int wert, int min, int max, int schritt, Action<int> setzen)
        {
            // Passes this window to the new Zahlfeld together with the range, step and setter.
            return new Zahlfeld(wert, min, max, schritt, setzen, this);
        }

        private void Oeffnen(string url)
        {
            // Shell execution hands the address to the system's default handler; a failure is
            // written to the log instead of being thrown.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception e) { Protokoll.Schreibe("Browser öffnen fehlgeschlagen: " + e.Message); }
        }

        private static Drawing.Icon TrayIcon()
        {
            // Symbol in der Größe des Infobereichs, notfalls die gemalte Kugel.
            int groesse = GetSystemMetrics(49);
            // If the system reports no size, 16 pixels is used.
            if (groesse <= 0) groesse = 16;
            var daten = Produkt.SymbolPng(groesse);
            if (daten != null)
            {
                // The PNG bytes for that size are turned into an icon handle; when no bytes come
                // back or the call fails, the drawn sphere is used instead.
                IntPtr handle = CreateIconFromResourceEx(daten, daten.Length, true, 0x00030000, groesse, groesse, 0);
                if (handle != IntPtr.Zero) return Drawing.Icon.FromHandle(handle);
            }
            using (var bmp = Widgets.Glas.TrayKugel(NeonA, 0.62))
            {
                // The bitmap is disposed after GetHicon, and the icon uses the separate handle
                // that GetHicon created.
                IntPtr handle = bmp.GetHicon();
                return Drawing.Icon.FromHandle(handle);
            }
        }

        private void Tray()
        {
            var menu = new Forms.ContextMenuStrip();
            // The items are created without text, which TrayTexte fills in; the bold font marks
            // "open" as the main entry.
            trayOeffnen = new Forms.ToolStripMenuItem { Font = new Drawing.Font(Forms.Control.DefaultFont, Drawing.FontStyle.Bold) };
            trayOeffnen.Click += (s, e) => Zeigen();
            trayBrowser = new Forms.ToolStripMenuItem();
            trayBrowser.Click += (s, e) => Oeffnen(Basis());
            traySitzung = new Forms.ToolStripMenuItem();
            // A new session is started after the window has been brought up.
            traySitzung.Click += (s, e) => { Zeigen(); NeueSitzung(); };
            trayEnde = new Forms.ToolStripMenuItem();
            // beenden is set before Close, so the flag is already true while the window closes.
            trayEnde.Click += (s, e) => { beenden = true; Close(); };
            menu.Items.Add(trayOeffnen);
            menu.Items.Add(trayBrowser);
            menu.Items.Add(traySitzung);
            menu.Items.Add(new Forms.ToolStripSeparator());
            menu.Items.Add(trayEnde);

            // The icon is visible as soon as it is created, before its texts are set by TrayTexte.
            tray = new Forms.NotifyIcon { ContextMenuStrip = menu, Icon = TrayIcon(), Visible = true };
            TrayTexte();
        }

        private void TrayTexte()
        {
            // Until Tray has created the icon, there is nothing to label.
            if (tray == null) return;
            trayOeffnen.Text = T("{0} öffnen", "GlowCast");
            trayBrowser.Text = T("Overlay-Übersicht im Browser");
            traySitzung.Text = T("Stream gestartet / neue Sitzung");
            trayEnde.Text = T("{0} beenden", "GlowCast");
            // The tooltip on the exit item says that the overlays in OBS stop showing anything
            // once the program ends.
            trayEnde.ToolTipText = T("Overlays in OBS zeigen danach nichts mehr an");
            tray.Text = T("{0} – Overlays aktiv", "GlowCast");
            // A left click on the tray icon brings the window back; other buttons leave the
            // context menu to the menu strip.
            tray.MouseClick += (s, e) => { if (e.Button == Forms.MouseButtons.Left) Zeigen(); };
        }

        public void Zeigen()
        {
            Show();
            // A minimized window is restored before activation, otherwise Activate would leave it
            // in the taskbar.
            if (WindowState == System.Windows.WindowState.Minimized) WindowState = System.Windows.WindowState.Normal;
            Activate();
            // Turning Topmost on and straight off lifts the window above the others without
            // keeping it pinned on top.
            Topmost = true;
            Topmost = false;
        }
    }
}

/*
 * Nested helper classes of the studio window that hold the state and event handlers for single
 * views: a Twitch affiliate progress panel, a camera frame editor on a scaled preview, a timed run
 * that saves a screenshot of each tab at chosen scroll positions, and the channel graphics
 * selection. Each helper gets its controls, delegates and a back reference to the window through
 * public fields, which must be set before any handler runs. A change usually flows the same way: a
 * handler edits the settings or selection, then calls a delegate such as aendern, merken or neu to
 * persist it and redraw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ElraVel
{
    public partial class StudioFenster : Window
    {
        /// <summary>Fortschritt zum Twitch-Affiliate: Follower, Streamzeit, Streamtage und Zuschauer.</summary>
        private sealed class AffiliateFortschritt
        {
            public StackPanel inhalt;
            public Button aktualisieren;
            /// <summary>
            /// Both the refresh button and Anstossen go through this delegate rather than calling
            /// Laden directly.
            /// </summary>
            public Func<Task> laden;
            public StudioFenster fenster;

            /// <summary>
            /// Clears the panel and shows either a sign-in hint, an early success message, or four
            /// metric rows with progress bars; a loading line fills the panel during the Twitch
            /// query.
            /// </summary>
            public async Task Laden()
            {
                inhalt.Children.Clear();
                // Short-circuit order matters: Konto is only read when Verfuegbar is true.
                bool angemeldet = TwitchKonto.Verfuegbar && TwitchKonto.Konto.Angemeldet;
                aktualisieren.Visibility = angemeldet ? Visibility.Visible : Visibility.Collapsed;
                if (!angemeldet)
                {
                    inhalt.Children.Add(Leise(T("Melde dich im Reiter „Plattformen“ bei Twitch an, dann siehst du hier, wie weit du bist."), 12.5));
                    var knopf = new Button { Content = T("Plattformen"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
                    knopf.Click += PlattformenKlick;
                    inhalt.Children.Add(knopf);
                    return;
                }

                inhalt.Children.Add(Leise(T("Lade …"), 12));
                KeyValuePair<int, string> antwort = await Affiliate.TwitchAbfragen();
                AffiliateStand stand = Affiliate.Berechnen(TwitchTage.Kopie(), DateTime.Now, antwort.Key, antwort.Value);
                // Clearing again removes the loading line before the result is drawn.
                inhalt.Children.Clear();
                // Affiliates and partners see only the congratulation, never the metric rows.
                if (stand.Status == "affiliate" || stand.Status == "partner")
                {
                    inhalt.Children.Add(new TextBlock
                    {
                        Text = stand.Status == "partner" ? T("Du bist Twitch-Partner. Glückwunsch!") : T("Du bist schon Twitch-Affiliate. Glückwunsch!"),
                        FontSize = 15,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = new SolidColorBrush(Gruen)
                    });
                    if (stand.Status == "affiliate")
                        inhalt.Children.Add(Leise(T("Nächstes Ziel ist Partner. Deinen Fortschritt dafür zeigt Twitch im Creator Dashboard unter „Erfolge“ → „Weg zum Partner“."), 12));
                    return;
                }

                // The cast applies before the division, so 135.7 minutes gives 135, then "2" and
                // "15", shown as "2:15".
                string streamzeit = ((int)stand.Minuten / 60).ToString(CultureInfo.InvariantCulture) + ":"
                    + ((int)stand.Minuten % 60).ToString("00", CultureInfo.InvariantCulture);
                // A negative follower count shows "?" with an empty bar; 10 followers give "10 /
                // 25" and a share of 0.4.
                Kennzahl(T("Follower"), stand.Follower < 0 ? "?" : stand.Follower + " / 25", stand.Follower < 0 ? 0 : stand.Follower / 25d, stand.FollowerOk);
                // 240 minutes are the four hours; 180 minutes give 0.75. Shares are not capped, so
                // 300 minutes pass 1.25 to Balken.
                Kennzahl(T("Streamzeit"), streamzeit + " / 4:00 h", stand.Minuten / 240d, stand.MinutenOk);
                Kennzahl(T("Streamtage"), stand.Tage + " / 4", stand.Tage / 4d, stand.TageOk);
                Kennzahl(T("Tage mit mindestens 3 Zuschauern im Schnitt"), stand.TageMitZuschauern + " / 4", stand.TageMitZuschauern / 4d, stand.ZuschauerOk);
                if (stand.Erfuellt)
                {
                    inhalt.Children.Add(new TextBlock
                    {
                        Text = T("Nach GlowCasts Zählung erfüllst du alle Bedingungen. Twitch schickt die Einladung per E-Mail und im Creator Dashboard."),
                        FontSize = 13,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = new SolidColorBrush(Gruen)
                    });
                }
            }

            /// <summary>
            /// The button stays disabled while the load runs, so a second click cannot start an
            /// overlapping load.
            /// </summary>
            public async void AktualisierenKlick(object sender, RoutedEventArgs e)
            {
                aktualisieren.IsEnabled = false;
                await laden();
                aktualisieren.IsEnabled = true;
            }

            /// <summary>
            /// Fire-and-forget start of a load, with no button state to manage.
            /// </summary>
            public async void Anstossen()
            {
                await laden();
            }

            private void PlattformenKlick(object sender, RoutedEventArgs e)
            {
                fenster.Zeige("plattformen");
            }

            /// <summary>
            /// Adds one row to the panel: title and bar in a star-width left column, the value in
            /// an auto-width right column; ok turns the bar and value green, otherwise the bar uses
            /// NeonB and the value white.
            /// </summary>
            public void Kennzahl(string titel, string wert, double anteil, bool ok)
            {
                var raster = new Grid { Margin = new Thickness(0, 0, 0, 10) };
                raster.ColumnDefinitions.Add(new ColumnDefinition());
                raster.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var links = new StackPanel();
                links.Children.Add(new TextBlock { Text = titel, FontSize = 13 });
                links.Children.Add(Balken(anteil, ok ? Gruen : NeonB));
                raster.Children.Add(links);
                var wertText = new TextBlock
                {
                    Text = wert,
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(12, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = new SolidColorBrush(ok ? Gruen : Colors.White)
                };
                Grid.SetColumn(wertText, 1);
                raster.Children.Add(wertText);
                inhalt.Children.Add(raster);
            }
        }

        /// <summary>Kamerarahmen in der verkleinerten Vorschau und seine Eingabefelder.</summary>
        private sealed class KameraEditor
        {
            public Border rahmen;
            public Zahlfeld fx;
            public Zahlfeld fy;
            public Zahlfeld fb;
            public Zahlfeld fh;
            public Action zeichnen;
            public Action<Action<Einstellungen>> aendern;
            public Action werteHolen;
            public StudioFenster fenster;

            public void Zeichnen()
            {
                Kamera kamera = fenster.st.Aktuell.kamera;
                // Preview scale: a 1920 by 1080 camera would become a 224 by 126 frame.
                double massstab = 0.11666666666666667;
                // The 4-pixel minimum keeps a very small camera visible and clickable in the
                // preview.
                rahmen.Width = Math.Max(4, kamera.breite * massstab);
                rahmen.Height = Math.Max(4, kamera.hoehe * massstab);
                Canvas.SetLeft(rahmen, kamera.x * massstab);
                Canvas.SetTop(rahmen, kamera.y * massstab);
                // "rund" uses half the shorter side, so a square frame becomes a circle;
                // "abgerundet" uses 5; any other form gets square corners.
                rahmen.CornerRadius = new CornerRadius(kamera.form == "rund" ? Math.Min(rahmen.Width, rahmen.Height) / 2 : kamera.form == "abgerundet" ? 5 : 0);
                // A hidden camera is kept in the preview but faded to a quarter opacity.
                rahmen.Opacity = kamera.sichtbar ? 1 : 0.25;
            }

            /// <summary>
            /// Every change goes through the window's settings store first and is then redrawn
            /// through the zeichnen delegate.
            /// </summary>
            public void Aendern(Action<Einstellungen> aenderung)
            {
                fenster.st.Aendern(aenderung);
                zeichnen();
            }

            /// <summary>
            /// Copies the current camera values back into the four number fields.
            /// </summary>
            public void WerteHolen()
            {
                Kamera kamera = fenster.st.Aktuell.kamera;
                fx.Setzen(kamera.x);
                fy.Setzen(kamera.y);
                fb.Setzen(kamera.breite);
                fh.Setzen(kamera.hoehe);
            }

            public void SichtbarGeaendert(bool v)
            {
                aendern(x => x.kamera.sichtbar = v);
            }

            /// <summary>
            /// v needs at least two characters: the first 'o' means top, else bottom; the second
            /// 'l' means left, else right. With breite 480, a right corner gives x = 1920 - 40 -
            /// 480 = 1400.
            /// </summary>
            public void EckeGewaehlt(string v)
            {
                aendern(x =>
                {
                    int rand = 40;
                    x.kamera.x = v[1] == 'l' ? rand : 1920 - rand - x.kamera.breite;
                    x.kamera.y = v[0] == 'o' ? rand : 1080 - rand - x.kamera.hoehe;
                });
                // x and y changed outside the fields, so the fields are refreshed here.
                werteHolen();
            }

            public void FormGeaendert(string v)
            {
                aendern(x => x.kamera.form = v);
            }

            /// <summary>
            /// The size and position handlers store the value as given, without clamping, then
            /// redraw.
            /// </summary>
            public void BreiteGeaendert(int v)
            {
                aendern(x => x.kamera.breite = v);
            }

            public void HoeheGeaendert(int v)
            {
                aendern(x => x.kamera.hoehe = v);
            }

            public void XGeaendert(int v)
            {
                aendern(x => x.kamera.x = v);
            }

            public void YGeaendert(int v)
            {
                aendern(x => x.kamera.y = v);
            }
        }

        /// <summary>Geht die Reiter nacheinander durch und speichert von jedem ein Bild.</summary>
        private sealed class SnapshotLauf
        {
            public string[] reiter;
            public List<KeyValuePair<string, double>> schritte;
            /// <summary>
            /// A negative index makes the first tick only navigate to step 0 without saving.
            /// </summary>
            public int i;
            public DispatcherTimer t;
            public StudioFenster fenster;

            /// <summary>
            /// Each tick saves the page shown by the previous tick, advances i, then shows and
            /// scrolls the next step; after the last step the timer stops and the window closes.
            /// </summary>
            public void Tick(object sender, EventArgs e)
            {
                if (i >= 0)
                {
                    // The step value is the scroll fraction: 0 is the top, 1 the bottom, other
                    // values a middle position.
                    KeyValuePair<string, double> schritt = schritte[i];
                    var seite = (ScrollViewer)fenster.seiten[schritt.Key];
                    // The top is always saved; the bottom only when more than 80 pixels can
                    // scroll, a middle position when more than 40 can, to skip near-duplicate
                    // images.
                    bool lohnt = schritt.Value == 0 || seite.ScrollableHeight > 40 * (schritt.Value == 1 ? 2 : 1);
                    if (lohnt)
                    {
                        // With one tab the configured path is used as is; otherwise, for key
                        // "plattformen" and value 1, the file is studio-plattformen-unten.png in
                        // the same folder.
                        string datei = reiter.Length == 1
                            ? fenster.snapshot
                            : Path.Combine(Path.GetDirectoryName(fenster.snapshot), "studio-" + schritt.Key + (schritt.Value == 0 ? "" : schritt.Value == 1 ? "-unten" : "-mitte") + ".png");
                        Widgets.Snapshot.Speichere((FrameworkElement)fenster.Content, datei);
                    }
                }
                i++;
                if (i >= schritte.Count)
                {
                    t.Stop();
                    fenster.beenden = true;
                    fenster.Close();
                    return;
                }
                fenster.Zeige(schritte[i].Key);
                var naechste = (ScrollViewer)fenster.seiten[schritte[i].Key];
                // Layout is updated first so ScrollableHeight is valid for the newly shown page;
                // the image is taken on the next tick, after it has rendered.
                naechste.UpdateLayout();
                naechste.ScrollToVerticalOffset(naechste.ScrollableHeight * schritte[i].Value);
            }
        }

        /// <summary>Auswahl, Panel-Texte und Zielordner der Kanal-Grafiken.</summary>
        private sealed partial class GrafikenAuswahl
        {
            /// <summary>
            /// Every handler writes into this selection and then calls merken to persist it.
            /// </summary>
            public Grafiken.Wahl w;
            public Action merken;
            public StackPanel zeilen;
            public Action neu;
            public TextBox ordnerFeld;
            public Button los;
            public Button oeffnen;
            public TextBlock status;
            public StudioFenster fenster;

            public void Merken()
            {
                Grafiken.WahlSpeichern(w);
            }

            public void PanelsGewaehlt(bool v)
            {
                w.panels = v;
                merken();
            }

            public void BannerGewaehlt(bool v)
            {
                w.banner = v;
                merken();
            }

            public void OfflineGewaehlt(bool v)
            {
                w.offline = v;
                merken();
            }

            public void ProfilGewaehlt(bool v)
            {
                w.profil = v;
                merken();
            }

            public void YoutubeGewaehlt(bool v)
            {
                w.youtube = v;
                merken();
            }

            public void ZeilenAufbauen()
            {
                zeilen.Children.Clear();
                for (int a = 0; a < w.panelTexte.Count; a++)
                {
                    // A per-iteration copy of the index, so each row's handlers refer to their own
                    // panel.
                    int nr = a;
                    var zeile = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
                    var entfernen = new Button
                    {
                        Content = "\uE711",
                        FontFamily = new FontFamily("Segoe MDL2 Assets"),
                        Padding = new Thickness(10, 8, 10, 8),
                        Margin = new Thickness(6, 0, 0, 0),
                        ToolTip = T("Entfernen")
                    };
                    entfernen.Click += (s, e) =>
                    {
                        // The list may have shrunk since this row was built, so the index is
                        // checked before use.
                        if (nr < w.panelTexte.Count)
                        {
                            w.panelTexte.RemoveAt(nr);
                            merken();
                            // Removal shifts later indices, so all rows are rebuilt through neu.
                            neu();
                        }
                    };
                    DockPanel.SetDock(entfernen, Dock.Right);
                    zeile.Children.Add(entfernen);
                    // Input is limited to 28 characters and cleaned to the same limit; a null
                    // result is stored as an empty string.
                    zeile.Children.Add(fenster.Eingabe(w.panelTexte[a], 28, v =>
                    {
                        if (nr < w.panelTexte.Count)
                        {
                            w.panelTexte[nr] = Ereignis.Saeubern(v, 28) ?? "";
                            merken();
                        }
                    }));
                    zeilen.Children.Add(zeile);
                }
                if (w.panelTexte.Count == 0)
                    zeilen.Children.Add(Leise(T("Keine Panels. Mit „+ Panel“ anlegen."), 12));
            }

            public void PanelHinzufuegen(object sender, RoutedEventArgs e)
            {
                // At most 12 panels; further clicks do nothing.
                if (w.panelTexte.Count < 12)
                {
                    w.panelTexte.Add(T("Neues Panel"));
                    merken();
                    neu();
                }
            }

            public void StandardPanelsSetzen(object sender, RoutedEventArgs e)
            {
                // Replaces all current panel texts with the translated defaults.
                w.panelTexte = Grafiken.StandardPanels.Select(text => T(text)).ToList();
                merken();
                neu();
            }

            public void ZeileGeaendert(string v)
            {
                // The extra line is cleaned and cut to 80 characters; null becomes empty.
                w.zeile = Ereignis.Saeubern(v, 80) ?? "";
                merken();
            }

            public void OrdnerWaehlen(object sender, RoutedEventArgs e)
            {
                // The dialog starts in the saved folder only if it still exists.
                using (var dialog = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = T("Ordner für die Kanal-Grafiken"),
                    ShowNewFolderButton = true,
                    SelectedPath = Directory.Exists(w.ordner) ? w.ordner : ""
                })
                {
                    // Cancelling leaves folder and field unchanged.
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        w.ordner = dialog.SelectedPath;
                        ordnerFeld.Text = w.ordner;
                        merken();
                    }
                }
            }

            public void OrdnerOeffnen(object sender, RoutedEventArgs e)
            {
                // A missing folder is silently ignored.
                if (Directory.Exists(w.ordner))
                    fenster.Oeffnen(w.ordner);
            }

            /// <summary>
            /// Shows the export progress line in NeonB in the status block.
            /// </summary>
            public void Fortschritt(string t)
            {
                Zeile(status, NeonB, T("Exportiere {0}", t));
            }

            private static bool Gelungen(Grafiken.Ergebnis r)
            {
                return r.Ok;
            }

            private static bool Fehlgeschlagen(Grafiken.Ergebnis r)
            {
                return !r.Ok;
            }

            /// <summary>
            /// Formats a failed result as the file name followed by its error in parentheses.
            /// </summary>
            private static string Beschreibung(Grafiken.Ergebnis r)
            {
                return r.Auftrag.Datei + " (" + r.Fehler + ")";
            }
        }
    }
}

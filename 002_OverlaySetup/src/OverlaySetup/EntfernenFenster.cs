/*
 * Window that removes the installed application after confirmation, with an option to delete saved
 * settings too. The constructor builds the content through Aufbau. A non-null snapshot path turns
 * on preview mode, which always shows the full removal layout, and the path is also passed on to
 * Stil.Snapshot. When nothing is installed, only a note appears, with a button that clears the
 * Apps entry. Otherwise the remove button runs Installation.Entferne on a worker thread and blocks
 * closing while it runs, then shows the result and swaps the buttons for a single close button.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ElraVel;
using Widgets;

namespace OverlaySetup
{
    /// <summary>
    /// Entfernt GlowCast, samt Aufräum-Eintrag unter "Apps".
    /// Die Oberfläche bleibt während des Entfernens offen.
    /// </summary>
    public class EntfernenFenster : Window
    {
        /// <summary>
        /// Created once per window; it is used both for the installed check while the layout is
        /// built and for the later removal calls.
        /// </summary>
        readonly Installation installation;

        /// <summary>
        /// Set while the worker runs; closing the window then would cut the work off halfway.
        /// </summary>
        bool arbeitet;

        public EntfernenFenster(string snapshot)
        {
            installation = new Installation();
            Title = Sprache.T("{0} entfernen", Produkt.Name);
            Stil.Fenster(this, 560, 400);
            // Clears the fixed height so that SizeToContent can fit the height to the layout,
            // while the width stays at 560.
            Height = double.NaN;
            SizeToContent = System.Windows.SizeToContent.Height;
            Content = Stil.Rahmen(Aufbau(snapshot != null), 520, 360);
            KeyDown += (s, e) => { if (e.Key == Key.Escape) Close(); };
            // Every way of closing goes through Closing: Escape, the close buttons and the system
            // close. All of them are refused while arbeitet is true.
            Closing += (s, e) => e.Cancel = arbeitet;
            Stil.Snapshot(this, snapshot);
        }

        UIElement Aufbau(bool vorschau)
        {
            var stapel = new StackPanel { Margin = new Thickness(26, 20, 26, 26) };

            // A transparent background, unlike a null one, makes the empty parts of the header
            // hit-testable, so dragging works anywhere on it and not just on the text.
            var kopf = new Grid { Background = System.Windows.Media.Brushes.Transparent, Margin = new Thickness(0, 0, -12, 0) };
            var marke = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var symbol = Stil.Logo(34);
            symbol.Margin = new Thickness(0, 0, 12, 0);
            marke.Children.Add(symbol);
            marke.Children.Add(new TextBlock
            {
                Text = Sprache.T("GlowCast entfernen"),
                FontSize = 19,
                FontWeight = FontWeights.SemiBold,
                Foreground = Stil.Text,
                VerticalAlignment = VerticalAlignment.Center
            });
            kopf.Children.Add(marke);
            var schliessen = Stil.Schliessen();
            schliessen.Click += (s, e) => Close();
            kopf.Children.Add(schliessen);
            kopf.MouseLeftButtonDown += (s, e) => Stil.Ziehen(this, e);
            stapel.Children.Add(kopf);

            // Preview mode skips this branch, so a snapshot shows the full layout even on a
            // machine without an installation.
            if (!vorschau && !installation.IstInstalliert)
            {
                var hinweis = Stil.Zeile(Sprache.T("GlowCast ist nicht (mehr) installiert. Der Eintrag unter „Apps“ wird aufgeräumt."), 13, Stil.Leise);
                hinweis.Margin = new Thickness(0, 16, 0, 20);
                stapel.Children.Add(hinweis);
                var ok = Stil.Knopf(Sprache.T("Schließen"), Stil.Art.Haupt);
                ok.HorizontalAlignment = HorizontalAlignment.Right;
                ok.Click += (s, e) =>
                {
                    // Errors while clearing the entry are ignored, and the window closes either
                    // way.
                    try { installation.Austragen(); } catch (Exception) { }
                    Close();
                };
                stapel.Children.Add(ok);
                return stapel;
            }

            var erklaerung = Stil.Zeile(
                Sprache.T("GlowCast wird beendet und gelöscht, samt Startmenü- und Desktop-Verknüpfung. Browser-Quellen in OBS zeigen danach nichts mehr an."), 13, Stil.Leise);
            erklaerung.Margin = new Thickness(0, 16, 0, 18);
            stapel.Children.Add(erklaerung);

            var daten = Stil.Schalter(Sprache.T("Auch Einstellungen löschen"),
                Sprache.T("Name, Design, Plattformen, Sitzung und Lizenzschlüssel. Aus lassen, wenn du später neu installieren willst."));
            stapel.Children.Add(daten);

            var status = Stil.Zeile("", 12.5, Stil.Text);
            status.Margin = new Thickness(0, 14, 0, 0);
            status.Visibility = Visibility.Collapsed;
            stapel.Children.Add(status);

            var knopfzeile = new Grid { Margin = new Thickness(0, 22, 0, 0) };
            var verwalten = Stil.Knopf(Sprache.T("Stattdessen aktualisieren"), Stil.Art.Neben);
            verwalten.HorizontalAlignment = HorizontalAlignment.Left;
            verwalten.Click += (s, e) =>
            {
                // Starts the currently running executable again as a new process; if that fails,
                // the window still closes.
                try { System.Diagnostics.Process.Start(System.Reflection.Assembly.GetExecutingAssembly().Location); }
                catch (Exception) { }
                Close();
            };
            var rechts = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var abbrechen = Stil.Knopf(Sprache.T("Abbrechen"), Stil.Art.Neben);
            abbrechen.Margin = new Thickness(0, 0, 8, 0);
            abbrechen.Click += (s, e) => Close();
            var entfernen = Stil.Knopf(Sprache.T("Entfernen"), Stil.Art.Gefahr);
            rechts.Children.Add(abbrechen);
            rechts.Children.Add(entfernen);
            knopfzeile.Children.Add(verwalten);
            knopfzeile.Children.Add(rechts);
            stapel.Children.Add(knopfzeile);

            entfernen.Click += async (s, e) =>
            {
                // Every control is disabled first, so nothing can be started a second time and the
                // choice cannot change while the removal runs.
                entfernen.IsEnabled = abbrechen.IsEnabled = verwalten.IsEnabled = daten.IsEnabled = false;
                arbeitet = true;
                status.Visibility = Visibility.Visible;
                status.Text = Sprache.T("GlowCast wird beendet und entfernt …");
                // The checkbox is read here on the UI thread, because the worker thread must not
                // touch WPF controls.
                bool mitDaten = daten.IsChecked == true;
                string fehler = null;
                // The await resumes on the UI thread, so the status and buttons below can be
                // changed directly. Any exception from Entferne is caught here and reduced to its
                // message.
                try { await System.Threading.Tasks.Task.Run(() => installation.Entferne(mitDaten)); }
                catch (Exception ex) { fehler = ex.Message; }
                // Reset on success and failure alike, so the window can be closed again.
                arbeitet = false;
                status.Text = fehler != null
                    ? Sprache.T("Das hat nicht geklappt: {0}", fehler)
                    : (mitDaten ? Sprache.T("Fertig: GlowCast ist entfernt, samt Einstellungen.")
                                : Sprache.T("Fertig: GlowCast ist entfernt. Deine Einstellungen bleiben für später erhalten."));
                // Removes Abbrechen and Entfernen and leaves only the new close button, so the
                // removal cannot be started twice.
                rechts.Children.Clear();
                var fertig = Stil.Knopf(Sprache.T("Schließen"), Stil.Art.Haupt);
                fertig.Click += (a, b) => Close();
                rechts.Children.Add(fertig);
                verwalten.Visibility = Visibility.Collapsed;
            };
            return stapel;
        }
    }
}

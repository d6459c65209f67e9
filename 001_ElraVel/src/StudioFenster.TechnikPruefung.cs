/*
 * Runs the pre-stream technical check and handles the buttons in its result rows. TechnikPruefung
 * awaits TechnikCheck.Pruefen, counts results by level, shows a summary and one row per result,
 * and marks the onboarding check as done when no problem was found. ZielKlick switches the window
 * to a named view, and BitrateKlick asks OBS to use a given bitrate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace ElraVel
{
    partial class StudioFenster
    {
        // Der Technik-Check vor dem Stream
        sealed class TechnikPruefung
        {
            public Button knopf;
            public TextBlock status;
            public StackPanel ergebnis;
            /// <summary>
            /// Guards against a second run starting while the asynchronous check is still in
            /// progress.
            /// </summary>
            public bool laeuft;
            public StudioFenster fenster;

            public async void Pruefen()
            {
                if (laeuft) return;
                laeuft = true;
                knopf.IsEnabled = false;
                ergebnis.Children.Clear();
                status.Text = T("Prüfe … (Upload wird gemessen)");
                // The window switches to the "start" view so the results are visible.
                fenster.Zeige("start");
                List<Pruefpunkt> punkte;
                // MikroHinweis is passed as a callback for the microphone step; this check cannot
                // be cancelled.
                try { punkte = await TechnikCheck.Pruefen(fenster.st, MikroHinweis, CancellationToken.None); }
                catch (Exception ex)
                {
                    Protokoll.Schreibe("Technik-Check: " + Anbindung.Kurz(ex));
                    // An aborted check is logged and becomes a single row at hint level, not a
                    // problem.
                    punkte = new List<Pruefpunkt> { new Pruefpunkt("fehler", "hinweis", T("Check abgebrochen"), Anbindung.Kurz(ex)) };
                }
                // Problems take precedence over hints: one problem and three hints, for example,
                // give the problem message.
                int probleme = punkte.Count(p => p.Stufe == "problem");
                int hinweise = punkte.Count(p => p.Stufe == "hinweis");
                status.Text = probleme > 0 ? T("{0} Problem(e) gefunden – die Hinweise darunter sagen dir, was zu tun ist.", probleme)
                    : hinweise > 0 ? T("Startklar, mit {0} Tipp(s) für einen noch besseren Stream.", hinweise)
                    : T("Alles startklar!");
                foreach (var p in punkte) ergebnis.Children.Add(fenster.PruefZeile(p));
                // The onboarding flag is written only once, on the first run without problems.
                if (probleme == 0 && !fenster.st.Aktuell.einstieg.check)
                    fenster.st.Aendern(x => x.einstieg.check = true);
                laeuft = false;
                knopf.IsEnabled = true;
                knopf.Content = T("Noch einmal prüfen");
            }

            public void MikroHinweis()
            {
                // The text change is posted to the window's dispatcher, so the callback works
                // whichever thread calls it.
                fenster.Dispatcher.BeginInvoke((Action)(() => status.Text = T("Sprich jetzt 5 Sekunden ganz normal ins Mikrofon …")));
            }
        }

        sealed class ZielKlick
        {
            /// <summary>
            /// Name of the view that Zeige switches to.
            /// </summary>
            public string ziel;
            public StudioFenster fenster;

            public void Klick(object sender, RoutedEventArgs args)
            {
                fenster.Zeige(ziel);
            }
        }

        sealed class BitrateKlick
        {
            public Button knopf;
            public int kbps;
            public StudioFenster fenster;

            public async void Klick(object sender, RoutedEventArgs args)
            {
                // The button is not re-enabled here, so each row sets the bitrate at most once;
                // its label reports the result.
                knopf.IsEnabled = false;
                bool gesetzt = await TechnikCheck.BitrateSetzen(fenster.st.Obs, kbps);
                knopf.Content = gesetzt ? T("Eingestellt") : T("Nicht möglich (läuft der Stream?)");
            }
        }
    }
}

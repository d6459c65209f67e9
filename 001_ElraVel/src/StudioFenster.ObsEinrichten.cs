/*
 * Sets up OBS through the WebSocket connection in three steps: it checks the connection, asks OBS
 * for a plan of changes, and applies that plan only after the user confirms a dialog listing it.
 */
using System;
using System.Linq;

namespace ElraVel
{
    public partial class StudioFenster
    {
        async void ObsEinrichten(System.Windows.Controls.Button b)
        {
            var obs = st.Obs;
            if (!obs.Verbunden)
            {
                System.Windows.MessageBox.Show(this, T("GlowCast ist nicht mit OBS verbunden. Bitte zuerst oben die Verbindung herstellen (OBS starten, WebSocket-Server aktivieren, Passwort eintragen).\n\nOhne WebSocket geht es auch über „Szenen-Sammlung exportieren …“."),
                    T("In OBS einrichten"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            // The button is disabled only while the plan is being fetched and is re-enabled before
            // any dialog appears.
            b.IsEnabled = false;
            ObsEinrichtung plan = null;
            string fehler = null;
            try { plan = await obs.Planen(); }
            catch (Exception ex) { fehler = Anbindung.Kurz(ex); }
            b.IsEnabled = true;
            if (fehler != null) { ObsMeldungZeigen(T("Einrichtung: {0}", fehler), false); return; }

            // Warnings from the plan are added to both the nothing-to-do dialog and the
            // confirmation dialog.
            string hinw = plan.Hinweise.Count == 0 ? "" : "\n\n" + string.Join("\n", plan.Hinweise.Select(h => "⚠ " + h));
            if (plan.NichtsZuTun)
            { System.Windows.MessageBox.Show(this, T("In OBS ist schon alles eingerichtet – nichts zu tun.") + hinw, T("In OBS einrichten"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information); return; }
            var frage = T("GlowCast nimmt in OBS diese Änderungen vor:") + "\n\n" +
                        string.Join("\n", plan.Aenderungen.Select(a => "• " + a)) + hinw +
                        "\n\n" + T("Deine eigenen Szenen und Quellen bleiben unverändert. Fortfahren?");
            // Closing the dialog or choosing Cancel leaves OBS unchanged.
            if (System.Windows.MessageBox.Show(this, frage, T("In OBS einrichten"),
                System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.OK) return;

            // ObsAktion receives the button and runs the plan that was shown to the user.
            ObsAktion(b, () => plan.Anwenden());
        }
    }
}

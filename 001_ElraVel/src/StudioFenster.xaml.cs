/*
 * Runs the Twitch device sign-in behind a button: opens the verification address, rebuilds the
 * account panel while waiting, then records any error and rebuilds it again.
 */
using System;
using System.Net.Http;
using System.Speech.Recognition;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ElraVel
{
    public partial class StudioFenster : Window
    {
        private async void TwitchAnmelden(object sender, RoutedEventArgs e)
        {
            var knopf = (Button)sender;
            // Disabled while the sign-in runs, so a second click cannot start a parallel one.
            knopf.IsEnabled = false;
            twitchFehler = null;
            TwitchKonto konto = TwitchKonto.Konto;

            try
            {
                twitchCode = await konto.AnmeldungStarten();
                // Kept in a field so the wait can be cancelled; a cancellation ends without an
                // error message.
                twitchWarten = new CancellationTokenSource();
                Oeffnen(twitchCode.VerificationUri);
                // Die Anmeldung läuft jetzt: der Hinweis muss sichtbar werden.
                TwitchKontoAufbauen();
                bool ok = await konto.AnmeldungAbwarten(twitchCode, twitchWarten.Token);
                if (!ok) twitchFehler = twitchCode.Fehler ?? T("Anmeldung nicht abgeschlossen.");
            }
            catch (OperationCanceledException) { twitchFehler = null; }
            catch (Exception ex) { twitchFehler = Anbindung.Kurz(ex); }
            // Code and token source are cleared before the last rebuild, so the panel shows the
            // finished state.
            twitchCode = null;
            if (twitchWarten != null) { twitchWarten.Dispose(); twitchWarten = null; }
            TwitchKontoAufbauen();
        }
    }
}

/*
 * Wires the studio window's buttons and panels to their actions: a cancellable graphics export, a
 * shoutout card, onboarding status steps, scene setup in a streaming app over its remote port,
 * signing in and out, and a searchable list of overlay texts. Each wiring method attaches lambdas
 * to button events, and those lambdas run their work awaited on the UI thread while reporting into
 * status text blocks through Zeile. State that outlives one click sits in the grafikAbbruch field,
 * which marks a running export, and in TexteAnsicht, whose mode, search text and row limit every
 * redraw reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ElraVel;

public partial class StudioFenster : Window
{
    /// <summary>Exportiert die ausgewählten Grafiken in den gewählten Ordner; ein zweiter Klick auf den Knopf bricht ab.</summary>
    private void GrafikExportVerdrahten(Grafiken.Wahl w, TextBlock status, Button los, Button oeffnen)
    {
        // The same button both starts and cancels: a non-null grafikAbbruch means an export is
        // running, so a click only requests cancellation, and the running handler's finally block
        // restores the button.
        los.Click += async (_, _) =>
        {
            if (grafikAbbruch != null)
            {
                grafikAbbruch.Cancel();
                return;
            }
            // An empty job list ends here, before any token exists, so the button never switches
            // into cancel mode for nothing.
            List<Grafiken.Auftrag> auftraege = Grafiken.Auftraege(w);
            if (auftraege.Count == 0)
            {
                Zeile(status, Gelb, T("Nichts ausgewählt."));
                return;
            }
            // Set before the await so that a second click during the export finds it.
            grafikAbbruch = new CancellationTokenSource();
            los.Content = T("Abbrechen");
            // Hidden so the open-folder button left over from an earlier run is not offered while
            // a new export is still in progress.
            oeffnen.Visibility = Visibility.Collapsed;
            Zeile(status, NeonB, T("Edge wird gestartet …"));
            // Progress captures the UI synchronization context at construction, so progress
            // reports from the export are posted back to the UI thread before Zeile touches the
            // text block.
            Progress<string> fortschritt = new(s => Zeile(status, NeonB, s));
            try
            {
                List<Grafiken.Ergebnis> ergebnisse = await Grafiken.Exportieren(auftraege, w.ordner, st.Aktuell, fortschritt, grafikAbbruch.Token);
                // Example: five results of which two carry an error give gespeichert 3 and a
                // yellow summary; only the first three error texts are joined into it.
                int gespeichert = ergebnisse.Count(e => e.Fehler == null);
                List<Grafiken.Ergebnis> fehlgeschlagen = ergebnisse.Where(e => e.Fehler != null).ToList();
                if (fehlgeschlagen.Count == 0)
                {
                    // A separate phrase is used for exactly one saved graphic.
                    Zeile(status, Gruen, gespeichert == 1
                        ? T("1 Grafik gespeichert in {0}", w.ordner)
                        : T("{0} Grafiken gespeichert in {1}", gespeichert, w.ordner));
                }
                else
                {
                    Zeile(status, Gelb, T("{0} gespeichert, {1} fehlgeschlagen: {2}",
                        gespeichert, fehlgeschlagen.Count, string.Join("; ", fehlgeschlagen.Take(3).Select(e => e.Fehler))));
                }
                // The open-folder button appears as soon as at least one file was saved, even when
                // others failed.
                if (gespeichert > 0)
                {
                    oeffnen.Visibility = Visibility.Visible;
                }
            }
            catch (OperationCanceledException)
            {
                // A cancellation from the second click ends up here and not in the general
                // handler, because the more specific catch comes first.
                Zeile(status, Gelb, T("Abgebrochen."));
            }
            catch (Exception ex)
            {
                Zeile(status, Rot, T("Export nicht möglich: {0}", ex.Message));
            }
            finally
            {
                // Disposing and clearing in finally covers success, cancellation and error alike,
                // so the next click always starts a fresh export.
                grafikAbbruch.Dispose();
                grafikAbbruch = null;
                los.Content = T("Exportieren");
            }
        };
    }

    /// <summary>
    /// Ausloesen einer Shoutout-Karte: für einen eingetragenen Namen oder den letzten Raider.
    /// </summary>
    private void ShoutoutKarte(StackPanel spalte)
    {
        TextBox name = Eingabe("", 160);
        Button senden = Knopf(T("Ausloesen"));
        Button raider = Knopf(T("Raider"));
        TextBlock ergebnis = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 4, 0, 0), MaxWidth = 700 };
        string pos = "ul";

        // Disables both buttons for the duration of the call; every exception is caught inside, so
        // the async lambda cannot surface an unhandled error.
        Action<string> ausloesen = async eingabe =>
        {
            senden.IsEnabled = raider.IsEnabled = false;
            try
            {
                Zeile(ergebnis, Gruen, await Shoutout.Ausloesen(eingabe, "studio"));
            }
            catch (Exception ex)
            {
                Zeile(ergebnis, Rot, ex.Message);
            }
            finally
            {
                senden.IsEnabled = true;
                // Re-enabled only when a last raider is known, the same rule RaiderZeigen applies.
                raider.IsEnabled = Shoutout.LetzterRaider != null;
            }
        };
        senden.Click += (_, _) => ausloesen(name.Text);
        raider.Click += (_, _) =>
        {
            // Read at click time rather than captured earlier, so the name that is sent is the
            // current last raider.
            if (Shoutout.LetzterRaider != null)
            {
                ausloesen(Shoutout.LetzterRaider);
            }
        };

        // Runs once while the card is built; after that the raider button's state is only updated
        // when a trigger finishes.
        void RaiderZeigen()
        {
            string? letzter = Shoutout.LetzterRaider;
            raider.IsEnabled = letzter != null;
            raider.ToolTip = letzter != null ? T("Letzter Raider: {0}", letzter) : T("Noch kein Raid in dieser Sitzung");
        }

        void PositionSetzen(string v) => pos = v;

        // Adresse der Browser-Quelle; die Vorgabeposition „ul“ braucht keinen Parameter.
        string Adresse() => Basis() + "shoutout.html" + (pos == "ul" ? "" : "?pos=" + pos);

        RaiderZeigen();
        WrapPanel leiste = new() { Orientation = Orientation.Horizontal };
        leiste.Children.Add(name);
        leiste.Children.Add(senden);
        leiste.Children.Add(raider);
        spalte.Children.Add(leiste);
        spalte.Children.Add(ergebnis);
    }

    /// <summary>Der Weiter-Knopf ist nur frei, solange das Feld nicht leer ist.</summary>
    private void WeiterFreigeben(TextBox feld, Button weiter)
    {
        // Whitespace-only input counts as empty; the state only changes on a text edit, so the
        // initial state is whatever the caller set.
        feld.TextChanged += (_, _) => weiter.IsEnabled = !string.IsNullOrWhiteSpace(feld.Text);
    }

    /// <summary>Einstiegsschritt Twitch: Kanal eingetragen und verbunden?</summary>
    private void TwitchSchrittZeigen(ContentControl platz)
    {
        // Three outcomes: no channel gives a hint, a channel without a connection shows that it is
        // connecting, and only channel plus connection passes true as the done flag.
        bool kanal = !string.IsNullOrWhiteSpace(st.Aktuell.plattformen.twitch.kanal);
        bool verbunden = st.Twitch.Zustand == Zustand.Verbunden;
        platz.Content = OnbStatus(!kanal
            ? T("Kein Kanal eingetragen. Das geht auch später.")
            : verbunden ? T("Mit Twitch verbunden") : T("Verbinde mit Twitch …"), kanal && verbunden);
    }

    /// <summary>Einstiegsschritt OBS: läuft schon ein Overlay?</summary>
    private void ObsSchrittZeigen(ContentControl platz)
    {
        // Reads the stored onboarding flag, not a live connection check.
        bool fertig = st.Aktuell.einstieg.overlays;
        platz.Content = OnbStatus(fertig
            ? T("OBS ist verbunden, ein Overlay läuft")
            : T("Warte auf OBS … Du kannst auch ohne OBS weitermachen."), fertig);
    }

    /// <summary>Einstiegsschritt Test-Alert.</summary>
    private void TestAlertSchrittZeigen(ContentControl platz)
    {
        bool fertig = st.Aktuell.einstieg.testAlert;
        platz.Content = OnbStatus(fertig ? T("Test-Alert verschickt") : T("Noch kein Test-Alert verschickt."), fertig);
    }

    /// <summary>Legt in Streamlabs Desktop die Szenen mit Browser-Quellen an oder aktualisiert sie.</summary>
    private async void InStreamlabsEinrichten(Button b)
    {
        // The token is kept encrypted in the settings; an empty result after decryption stops the
        // setup with an info box.
        string token = ObsSpeicher.Entschluesseln(st.Obs.Einst.streamlabsTokenDpapi);
        if (token.Length == 0)
        {
            MessageBox.Show(this,
                T("Bitte zuerst den Token aus Streamlabs Desktop einfügen (Einstellungen → Remote Control → QR-Code → „show details“)."),
                T("In Streamlabs einrichten"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Anything other than OK, including closing the dialog, aborts without changes.
        if (MessageBox.Show(this,
                T("GlowCast legt in Streamlabs Desktop die Szenen „GlowCast · Start“, „· Pause“, „· Ende“, „· Ingame“, „· Just Chatting“ und „· Offline“ mit Browser-Quellen an ({0}). Vorhandene GlowCast-Quellen bekommen die aktuelle Adresse. Deine eigenen Szenen bleiben unverändert. Fortfahren?", Leinwand()),
                T("In Streamlabs einrichten"), MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return;
        }
        b.IsEnabled = false;
        streamlabsMeldung.Text = T("verbindet …");
        streamlabsMeldung.Foreground = new SolidColorBrush(Gelb);
        try
        {
            // The first two entries of LeinwandMass are passed on after the port, the token and
            // the base address.
            int[] mass = LeinwandMass();
            Streamlabs.Ergebnis ergebnis = await Streamlabs.Einrichten(st.Obs.Einst.streamlabsPort, token, Basis(), mass[0], mass[1]);
            streamlabsMeldung.Text = "✓ " + T("Fertig: {0} Szenen angelegt, {1} Quellen hinzugefügt, {2} vorhandene aktualisiert.",
                ergebnis.Szenen, ergebnis.Quellen, ergebnis.Aktualisiert);
            streamlabsMeldung.Foreground = new SolidColorBrush(Gruen);
        }
        catch (Exception ex)
        {
            // The setup call's own error type is shown with its message unchanged; any other
            // exception is shortened through Anbindung.Kurz.
            streamlabsMeldung.Text = "⚠ " + (ex is StreamlabsFehler ? ex.Message : Anbindung.Kurz(ex));
            streamlabsMeldung.Foreground = new SolidColorBrush(Rot);
        }
        // Reached after success and after any error alike, because the catch takes every
        // exception.
        b.IsEnabled = true;
    }

    /// <summary>Anmelden und Abmelden bei Twitch.</summary>
    private void TwitchKnoepfe(TwitchKonto konto, Button los, Button ab)
    {
        los.Click += (_, _) => TwitchAnmelden(los);
        // Sign-out asks first, then disables its button before awaiting the account call; this
        // handler does not enable it again.
        ab.Click += async (_, _) =>
        {
            if (MessageBox.Show(this, T("Von Twitch abmelden? Follows, Kanalpunkte und Umfragen kommen danach nicht mehr an."),
                    "GlowCast", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                return;
            }
            ab.IsEnabled = false;
            await konto.Abmelden();
        };
    }

    /// <summary>Ein Knopf, der eine Seite öffnet.</summary>
    private void SeiteKnopf(Button knopf, string seite)
    {
        knopf.Click += (_, _) => Oeffnen(seite);
    }

    /// <summary>Die Liste der Overlay-Texte mit Suche, Modus („design“, „designs“, „geaendert“) und Zurücksetzen.</summary>
    private sealed class TexteAnsicht
    {
        /// <summary>
        /// One of "design", "designs" or "geaendert"; Zeigen uses it to choose the filter.
        /// </summary>
        public string modus;
        public TextBox suche;
        public StackPanel liste;
        public TextBlock info;
        /// <summary>
        /// Row limit for the list: reset to 40 on a mode change or a new search, raised by 60 per
        /// click on mehr.
        /// </summary>
        public int zeilen;
        public Button mehr;
        /// <summary>
        /// SucheGeaendert stops and restarts it on every keystroke, so its interval starts over
        /// while the user is typing.
        /// </summary>
        public DispatcherTimer suchTimer;
        public StudioFenster fenster;

        public void Zeigen()
        {
            liste.Children.Clear();
            // A missing dictionary of own texts is treated as empty, so the filters below need no
            // null checks.
            Dictionary<string, string> eigen = fenster.st.Aktuell.texteEigen ?? new Dictionary<string, string>();
            string variante = "design:" + fenster.st.Aktuell.variante;
            string q = (suche.Text ?? "").Trim();
            List<KatalogText> treffer = katalog.Where(k =>
            {
                // General texts have at least one place outside the "design:" prefix.
                bool allgemein = k.Orte.Any(o => !o.StartsWith("design:", StringComparison.Ordinal));
                // "design" keeps general texts plus those of the current variant; "designs" keeps
                // texts whose place, after the seven-character "design:" prefix, names a known
                // variant; any other mode keeps only texts with an own override, keyed by the
                // German text.
                bool passt = modus == "design"
                    ? allgemein || k.Orte.Contains(variante)
                    : modus == "designs"
                        ? k.Orte.Any(o => o.StartsWith("design:", StringComparison.Ordinal) && Array.IndexOf(Einstellungen.Varianten, o.Substring(7)) >= 0)
                        : eigen.ContainsKey(k.De);
                if (!passt)
                {
                    return false;
                }
                if (q.Length == 0)
                {
                    return true;
                }
                // The search matches the German, English and display text as well as the user's
                // own override, ignoring case.
                return k.De.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                    || k.En.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                    || k.Anzeige.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                    || eigen.TryGetValue(k.De, out string? f) && f.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
            }).ToList();
            // Only the first zeilen hits become rows: 130 hits with zeilen 40 show 40 rows plus
            // mehr; after two clicks zeilen is 160 and all 130 rows appear.
            foreach (KatalogText k in treffer.Take(zeilen))
            {
                liste.Children.Add(fenster.TextZeile(k));
            }
            mehr.Visibility = treffer.Count > zeilen ? Visibility.Visible : Visibility.Collapsed;
            // With no hits in "geaendert" mode and an empty search, the message says that no own
            // texts exist yet instead of that nothing was found.
            info.Text = treffer.Count == 0
                ? modus == "geaendert" && q.Length == 0 ? T("Noch keine eigenen Texte.") : T("Kein Text gefunden.")
                : treffer.Count > zeilen
                    ? T("{0} von {1} Texten. Grenz die Suche ein, um die übrigen zu sehen.", zeilen, treffer.Count)
                    : T("{0} Texte", treffer.Count);
        }

        public void ModusSetzen(string v)
        {
            modus = v;
            zeilen = 40;
            Zeigen();
        }

        public void NeuSuchen()
        {
            zeilen = 40;
            Zeigen();
        }

        public void SucheGeaendert(object sender, TextChangedEventArgs e)
        {
            suchTimer.Stop();
            suchTimer.Start();
        }

        public void MehrZeigen(object sender, RoutedEventArgs e)
        {
            zeilen += 60;
            Zeigen();
        }

        public void Zuruecksetzen(object sender, RoutedEventArgs e)
        {
            // A missing or empty dictionary returns before the dialog, so the Clear below only
            // runs when there is something to reset.
            int anzahl = fenster.st.Aktuell.texteEigen == null ? 0 : fenster.st.Aktuell.texteEigen.Count;
            if (anzahl == 0)
            {
                return;
            }
            if (MessageBox.Show(fenster, T("{0} eigene Texte zurücksetzen? Die Overlays zeigen dann wieder die Texte der Designs.", anzahl),
                    "GlowCast", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            // Redrawn afterwards so rows that were showing overrides return to the design texts.
            fenster.st.Aendern(x => x.texteEigen.Clear());
            Zeigen();
        }
    }
}

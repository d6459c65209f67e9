/*
 * Two helpers for the studio window handle saved moments. ClipBauer builds video clips from
 * moments that have a replay recording, one after another through Clips.Erstellen, using a
 * cancellation source stored on the window and a progress bar. It redraws its list of recent
 * replay moments after each run, and also whenever Pruefen sees a changed signature while no clip
 * is being built. MomentLeiste saves a moment on demand, copies this session's timestamps to the
 * clipboard, and redraws its list only when the number of session moments changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace ElraVel
{
    partial class StudioFenster
    {
        // Clips aus den Momenten mit Replay bauen
        sealed class ClipBauer
        {
            public TextBlock status;
            public ProgressBar balken;
            public Button abbrechen;
            public Button alle;
            public StackPanel liste;
            /// <summary>
            /// Signature of the moment list from the last redraw, used by Pruefen to skip redraws
            /// when nothing changed.
            /// </summary>
            public string sig;
            public StudioFenster fenster;

            public async void Bauen(List<Moment> momente)
            {
                // Returns without touching the UI if a build is already running or the list is
                // empty.
                if (Clips.Beschaeftigt || momente.Count == 0) return;
                // A new source for each run, stored on the window rather than locally, so it can
                // be reached outside this method.
                fenster.clipAbbruch = new CancellationTokenSource();
                abbrechen.Visibility = Visibility.Visible;
                balken.Visibility = Visibility.Visible;
                alle.IsEnabled = false;
                // fertig counts finished clips so the error text can report partial success;
                // letzter keeps the last clip path for the single-clip message.
                int fertig = 0;
                string letzter = null;
                try
                {
                    // Each clip is awaited before the next starts, so a failure or cancellation
                    // stops all remaining clips.
                    for (int i = 0; i < momente.Count; i++)
                    {
                        Zeile(status, Gruen, T("Clip {0} von {1} entsteht …", i + 1, momente.Count));
                        // Progress captures the UI thread's context at construction, so
                        // Fortschritt runs on the UI thread and can set the bar directly.
                        var fortschritt = new Progress<double>(Fortschritt);
                        letzter = await Clips.Erstellen(momente[i], fenster.Basis(), fenster.st.Aktuell, fortschritt, fenster.clipAbbruch.Token);
                        fertig++;
                    }
                    // With one clip the file name is shown; with three, for example, the text is
                    // "3 Clips fertig".
                    Zeile(status, Gruen, fertig == 1 ? T("Fertig: {0}", Path.GetFileName(letzter)) : T("{0} Clips fertig", fertig));
                }
                catch (OperationCanceledException) { Zeile(status, Grau, T("Abgebrochen")); }
                catch (Exception ex) { Zeile(status, Gelb, (fertig > 0 ? T("{0} Clips fertig", fertig) + " · " : "") + ex.Message); }
                finally
                {
                    // Runs for every outcome, so the buttons are always restored and the list
                    // redrawn.
                    abbrechen.Visibility = Visibility.Collapsed;
                    balken.Visibility = Visibility.Collapsed;
                    alle.IsEnabled = true;
                    Aufbauen();
                }
            }

            public void AlleBauen(object sender, RoutedEventArgs args)
            {
                // Only moments from this stream session count, and only those for which
                // Clips.Quelle finds a replay.
                var mitReplay = Momente.DieseSitzung.Where(m => Clips.Quelle(m) != null).ToList();
                if (mitReplay.Count == 0)
                { Zeile(status, Grau, T("In diesem Stream gibt es noch keine Momente mit Replay.")); return; }
                Bauen(mitReplay);
            }

            public void Aufbauen()
            {
                // Uses all stored moments, not just this session, newest first, keeping at most 12
                // that have a replay.
                var mitReplay = Momente.Liste.AsEnumerable().Reverse().Where(m => Clips.Quelle(m) != null).Take(12).ToList();
                liste.Children.Clear();
                if (mitReplay.Count == 0)
                {
                    liste.Children.Add(Leise(T("Noch keine Momente mit Replay. Schalte im Clip-Radar „OBS-Replay-Puffer speichern“ ein und starte den Wiederholungspuffer in OBS."), 12));
                    return;
                }
                foreach (var m in mitReplay)
                {
                    // Each button captures its own moment, so it builds only that one clip.
                    var moment = m;
                    var zeile = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
                    var knopf = new Button { Content = T("Clip bauen"), Margin = new Thickness(8, 0, 0, 0) };
                    knopf.Click += (s, a) => Bauen(new List<Moment> { moment });
                    // The button is docked right and added first; the text added afterwards fills
                    // the remaining space as the last child.
                    DockPanel.SetDock(knopf, Dock.Right);
                    zeile.Children.Add(knopf);
                    DateTime zeit;
                    // The stored time is parsed as invariant round-trip text and shown in local
                    // time in a format chosen per language; unparsable text gives an empty string.
                    string wann = DateTime.TryParse(moment.zeit, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out zeit)
                        ? zeit.ToLocalTime().ToString(Sprache.Aktuell == "en" ? "MMM d, h:mm tt" : Sprache.Aktuell == "de" ? "dd.MM. HH:mm" : "d MMM, HH:mm", Sprache.Kultur)
                        : "";
                    // The person who saved the moment is shown if set, otherwise its source.
                    var text = Leise(wann + "  ·  " + Momente.Zeitmarke(moment.streamSek) + "  ·  " + (string.IsNullOrEmpty(moment.wer) ? moment.quelle : moment.wer), 12);
                    text.VerticalAlignment = VerticalAlignment.Center;
                    zeile.Children.Add(text);
                    liste.Children.Add(zeile);
                }
            }

            public void Pruefen()
            {
                // Concatenates each moment's time and replay value, so adding a moment or
                // attaching a replay changes the signature.
                string neu = string.Join("|", Momente.Liste.Select(m => m.zeit + m.replay));
                // While a build is running, sig is left unchanged, so the same change is detected
                // again on a later call.
                if (neu == sig || Clips.Beschaeftigt) return;
                sig = neu;
                Aufbauen();
            }

            public void Fortschritt(double wert)
            {
                balken.Value = wert;
            }
        }

        // Momente dieser Sitzung merken, kopieren und auflisten
        sealed class MomentLeiste
        {
            public TextBlock status;
            public Button jetzt;
            public StackPanel liste;
            /// <summary>
            /// Number of session moments drawn last time; it starts at 0, so an empty session draws
            /// nothing.
            /// </summary>
            public int bekannt;

            public async void JetztMerken(object sender, RoutedEventArgs args)
            {
                // Disabled during the await so the moment cannot be saved twice by repeated
                // clicks.
                jetzt.IsEnabled = false;
                // The text returned by Momente.Merken becomes the status message.
                try { Zeile(status, Gruen, await Momente.Merken("studio", null)); }
                catch (Exception ex) { Zeile(status, Gelb, ex.Message); }
                finally { jetzt.IsEnabled = true; }
            }

            public void Kopieren(object sender, RoutedEventArgs args)
            {
                string text = Momente.Text();
                if (text.Length == 0)
                { Zeile(status, Grau, T("In diesem Stream noch keine Momente")); return; }
                try
                {
                    // Clipboard access can throw, for example when another process holds the
                    // clipboard; the error is shown as status.
                    Clipboard.SetText(text);
                    Zeile(status, Gruen, T("{0} Zeitmarken kopiert", Momente.DieseSitzung.Count));
                }
                catch (Exception ex) { Zeile(status, Gelb, ex.Message); }
            }

            public void Aktualisieren()
            {
                var sitzung = Momente.DieseSitzung;
                // Only the count is compared, so the list is rebuilt when moments are added or
                // removed.
                if (sitzung.Count == bekannt) return;
                bekannt = sitzung.Count;
                liste.Children.Clear();
                // Shows the newest eight moments, newest first.
                foreach (var m in sitzung.AsEnumerable().Reverse().Take(8))
                {
                    // "ok" gives a marker label, "aus" hides the part, and any other value is
                    // shown as the reason; the replay value is handled the same way, with a path
                    // reduced to its file name.
                    string marker = m.marker == "ok" ? T("Marker gesetzt") : m.marker == "aus" ? null : T("kein Marker: {0}", m.marker);
                    string replay = m.replay == "aus" ? null : m.replay == "nicht aktiv" ? T("Replay-Puffer nicht aktiv") : T("Replay: {0}", Path.GetFileName(m.replay));
                    // Null parts are dropped, so with marker "ok" and replay "aus" the line ends
                    // with just the marker label.
                    liste.Children.Add(Leise(Momente.Zeitmarke(m.streamSek) + "  ·  " + (string.IsNullOrEmpty(m.wer) ? m.quelle : m.wer)
                        + string.Join("", new[] { marker, replay }.Where(t => t != null).Select(t => "  ·  " + t)), 12));
                }
            }
        }
    }
}

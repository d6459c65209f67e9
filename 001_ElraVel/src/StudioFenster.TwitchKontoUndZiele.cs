/*
 * Builds several cards of the studio window: the Twitch account panel with its code-based sign-in,
 * address rows for browser sources, the widget and offline-scene cards, three goal bars, and
 * per-kind alert rules with custom media. The Twitch panel is never patched in place.
 * TwitchAnmelden sets the shared fields twitchCode, twitchFehler and twitchWarten, and
 * TwitchKontoAufbauen redraws the whole panel from them. Settings changes go through st.Aendern
 * with a delegate that edits the settings object it is given. Live lines such as addresses and
 * goal totals add a refresh action to laufendeAnzeigen, which later refreshes can call again.
 * Typed numbers and the schedule are written through a Verzoegert timer that restarts on every
 * text change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Globalization;
using Microsoft.Win32;

namespace ElraVel
{
    /// <summary>Kleines Überlagerungs-Studio: Einrichtung, Designs, Szenen und Alert-Regeln für GlowCast.</summary>
    public partial class StudioFenster : Window
    {
        /// <summary>
        /// Clears the panel and redraws it in one of four states: no Twitch app, signed in, waiting
        /// for the code, or signed out. Demo mode counts as signed out.
        /// </summary>
        private void TwitchKontoAufbauen()
        {
            var p = twitchKonto;
            // The panel may not exist yet, so there is nothing to draw.
            if (p == null) return;
            p.Children.Clear();
            // Reset before drawing so TwitchKontoStatus does nothing unless the signed-in branch
            // below creates a new status line.
            twitchKontoStatus = null;
            var konto = TwitchKonto.Konto;
            // The follow hint stays visible in every case where follows do not come from the
            // account: no app, not signed in, or demo mode.
            if (twitchFollowHinweis != null)
                twitchFollowHinweis.Visibility = TwitchKonto.Verfuegbar && konto.Angemeldet && !st.Demo
                    ? Visibility.Collapsed : Visibility.Visible;

            if (!TwitchKonto.Verfuegbar)
            {
                p.Children.Add(Leise(T("Mit einem Twitch-Login kommen Follows direkt von Twitch (ohne Streamer.bot), dazu Kanalpunkte, Hype-Train, Umfragen und Vorhersagen. In dieser Fassung ist noch keine Twitch-App hinterlegt, deshalb ist der Login ausgeblendet."), 12));
                return;
            }
            if (konto.Angemeldet && !st.Demo)
            {
                var titel = new TextBlock { FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) };
                titel.Text = T("Angemeldet als {0}", konto.Anzeigename ?? konto.Login);
                p.Children.Add(titel);
                twitchKontoStatus = StatusZeile();
                p.Children.Add(twitchKontoStatus);
                // The channel is normalized before the case-insensitive comparison. For example "
                // #Name " becomes "Name" and matches the login "name". An empty channel skips the
                // warning.
                var kanal = (st.Aktuell.plattformen.twitch.kanal ?? "").Trim().TrimStart('#');
                if (kanal.Length > 0 && !string.Equals(kanal, konto.Login, StringComparison.OrdinalIgnoreCase))
                    p.Children.Add(Hinweis(T("Der Kanal oben ({0}) ist nicht das angemeldete Konto ({1}). Ereignisse wie Follows und Kanalpunkte kommen nur vom angemeldeten Konto.", kanal, konto.Login)));
                var fehlend = konto.FehlendeScopes;
                if (fehlend.Count > 0)
                    p.Children.Add(Hinweis(T("Twitch hat nicht alle Rechte erteilt ({0}). Abmelden und neu anmelden, um sie zu erteilen.", string.Join(", ", fehlend))));
                p.Children.Add(Leise(T("Follows, Subs, Bits und Raids kommen jetzt über das Konto, der Chat weiter wie bisher.") + " "
                    + (Lizenz.Premium ? T("Kanalpunkte, Hype-Train, Umfragen und Vorhersagen sind aktiv.") : T("Kanalpunkte, Hype-Train, Umfragen und Vorhersagen gibt es mit Pro.")), 12));
                var ab = new Button { Content = T("Abmelden"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) };
                ab.Click += async delegate
                {
                    // Order: sign out first (Steuerung stops EventSub on logout), then rebuild this
                    // panel, then refresh all other displays.
                    await TwitchKonto.Konto.Abmelden();
                    TwitchKontoAufbauen();
                    StatusAktualisieren();
                };
                p.Children.Add(ab);
                // Fills the status line that was just created empty, so it does not wait for the
                // next refresh.
                TwitchKontoStatus();
                return;
            }
            // twitchCode is only set while TwitchAnmelden is waiting for Twitch to confirm.
            if (twitchCode != null)
            {
                // Der Bestätigungscode wartet im Studio, bis Twitch die Anmeldung meldet.
                p.Children.Add(Leise(T("Auf der geöffneten Twitch-Seite diesen Code eingeben und bestätigen:"), 12.5));
                p.Children.Add(new TextBlock
                {
                    Text = twitchCode.UserCode,
                    FontFamily = new FontFamily("Consolas"), FontSize = 36, FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 10, 0, 10),
                    Foreground = new SolidColorBrush(NeonB),
                });
                p.Children.Add(Leise(T("GlowCast wartet, bis Twitch die Anmeldung meldet. Der Code gilt einige Minuten."), 12));
                var zeile = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
                var seiteOeffnen = new Button { Content = T("Twitch-Seite erneut öffnen"), Margin = new Thickness(0, 0, 8, 0) };
                // The address is copied into a local, so the handler still has it after twitchCode
                // is cleared.
                var seite = twitchCode.VerificationUri;
                seiteOeffnen.Click += delegate
                {
                    Oeffnen(seite);
                };
                var abbrechen = new Button { Content = T("Abbrechen") };
                abbrechen.Click += delegate
                {
                    // Cancels the token that TwitchAnmelden passes to AnmeldungAbwarten. The null
                    // check covers a click after the wait has ended and twitchWarten was cleared.
                    if (twitchWarten != null) twitchWarten.Cancel();
                };
                zeile.Children.Add(seiteOeffnen);
                zeile.Children.Add(abbrechen);
                p.Children.Add(zeile);
                return;
            }
            p.Children.Add(Leise(T("Optional. Mit deinem Twitch-Konto kommen Follows direkt von Twitch, ohne Streamer.bot. Mit Pro zusätzlich Kanalpunkte, Hype-Train, Umfragen und Vorhersagen. GlowCast liest nur, es schreibt nichts in deinen Kanal."), 12));
            // twitchFehler holds the message from the last failed attempt and is cleared when a
            // new attempt starts.
            if (!string.IsNullOrEmpty(twitchFehler))
            {
                var fehlerZeile = new TextBlock
                {
                    Text = "⚠ " + Sprache.Weich(twitchFehler),
                    FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(Rot), Margin = new Thickness(0, 8, 0, 0),
                };
                p.Children.Add(fehlerZeile);
            }
            var los = new Button { Content = T("Mit Twitch anmelden"), Style = (Style)Resources["Primaer"], HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) };
            los.Click += delegate { TwitchAnmelden(los); };
            // In demo mode the button is shown but cannot start a sign-in.
            if (st.Demo) los.IsEnabled = false;
            p.Children.Add(los);
        }

        /// <summary>
        /// Runs one sign-in attempt. It starts the code flow, shows the code, opens the browser and
        /// waits for Twitch. The finally block always clears the code and the token and redraws, so
        /// the panel ends up signed in, or signed out with any error under the button.
        /// </summary>
        private async void TwitchAnmelden(Button los)
        {
            var cts = new CancellationTokenSource();
            // Stored so the Cancel button drawn during the wait can reach this token.
            twitchWarten = cts;
            try
            {
                // The button is not enabled again here, because the redraw in finally replaces it
                // with a new one.
                if (los != null) los.IsEnabled = false;
                twitchFehler = null;
                var anmeldung = await TwitchKonto.Konto.AnmeldungStarten();
                // Must be set before the redraw, or TwitchKontoAufbauen would draw the signed-out
                // state instead of the code.
                twitchCode = anmeldung;
                TwitchKontoAufbauen();
                Oeffnen(anmeldung.VerificationUri);
                // TwitchKonto saves the account and renews its token itself; the signed-in panel
                // built in finally shows the account and any rights Twitch did not grant.
                if (!await TwitchKonto.Konto.AnmeldungAbwarten(anmeldung, cts.Token))
                {
                    // The message stays in twitchFehler, so the rebuild in finally shows it under
                    // the sign-in button.
                    twitchFehler = anmeldung.Fehler ?? T("Die Anmeldung bei Twitch ist nicht abgeschlossen worden.");
                    return;
                }
            }
            catch (OperationCanceledException) { twitchFehler = null; }
            catch (Exception ex) { twitchFehler = T("Twitch-Anmeldung fehlgeschlagen: {0}", Anbindung.Kurz(ex)); }
            finally
            {
                // Both fields are cleared before the redraw, so the waiting state cannot reappear.
                twitchWarten = null;
                twitchCode = null;
                TwitchKontoAufbauen();
                // Called after the redraw because the redraw replaces twitchKontoStatus. Without a
                // signed-in panel it returns at once.
                TwitchKontoStatus();
            }
        }

        /// <summary>
        /// Shows the EventSub connection in the account panel. Green means connected, yellow
        /// connecting, red error, grey any other state. Missing rights are only appended while
        /// connected. For example, with two missing rights a and b the text becomes "&lt;status&gt;
        /// (a, b)".
        /// </summary>
        private void TwitchKontoStatus()
        {
            if (twitchKontoStatus == null) return;
            var ts = st.TwitchEventSub;
            var farbe = ts.Zustand == Zustand.Verbunden ? Gruen : ts.Zustand == Zustand.Verbindet ? Gelb
                : ts.Zustand == Zustand.Fehler ? Rot : Grau;
            var text = ts.StatusText;
            // The list is read under a lock on the list itself.
            lock (ts.Fehlend)
            {
                if (ts.Zustand == Zustand.Verbunden && ts.Fehlend.Count > 0)
                    text = text + " (" + string.Join(", ", ts.Fehlend) + ")";
            }
            Zeile(twitchKontoStatus, farbe, text);
        }
        // Anzeige mit Tausendertrennzeichen in der eingestellten Sprache (GlowCast-Oberfläche).
        private static CultureInfo Zahlen { get { return Sprache.Kultur; } }

        /// <summary>
        /// Builds a read-only address box with Copy and Preview buttons. The address is a function,
        /// so each click and each refresh builds it from the current choices. The refresh action
        /// only writes the box when the text differs.
        /// </summary>
        private FrameworkElement AdressZeile(Func<string> adresse)
        {
            var zeile = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            var feld = new TextBox { IsReadOnly = true, FontFamily = new FontFamily("Consolas"), FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
            var kopieren = new Button { Content = T("Kopieren"), Style = (Style)Resources["Primaer"], Margin = new Thickness(8, 0, 0, 0), MinWidth = 92 };
            var vorschau = new Button { Content = T("Vorschau"), Margin = new Thickness(6, 0, 0, 0), ToolTip = T("Im Browser mit Beispieldaten öffnen") };
            kopieren.Click += delegate { Kopieren(kopieren, adresse()); };
            vorschau.Click += delegate
            {
                var a = adresse();
                // Adds demo parameters with "?" or "&", depending on whether a query is already
                // there. For example ".../ziel.html?nr=1" becomes
                // ".../ziel.html?nr=1&demo=1&lizenz=basic" without Pro, or
                // ".../ziel.html?nr=1&demo=1" with Pro.
                Oeffnen(a + (a.Contains("?") ? "&" : "?") + "demo=1" + (Lizenz.Premium ? "" : "&lizenz=basic"));
            };
            // Right-docked children are added first: Preview at the far right, Copy to its left.
            // The text box, added last, fills the rest.
            DockPanel.SetDock(vorschau, Dock.Right);
            DockPanel.SetDock(kopieren, Dock.Right);
            zeile.Children.Add(vorschau);
            zeile.Children.Add(kopieren);
            zeile.Children.Add(feld);
            Action aktualisieren = delegate { var a = adresse(); if (feld.Text != a) feld.Text = a; };
            aktualisieren();
            laufendeAnzeigen.Add(aktualisieren);
            return zeile;
        }

        /// <summary>
        /// Number box that shows the value with at most two decimals. After a pause in typing it
        /// parses the text in the De culture, with spaces removed and min and max inclusive. Only a
        /// valid value reaches setzen. An invalid one turns the border red and leaves the stored
        /// value unchanged. For example "1 000" is parsed as 1000.
        /// </summary>
        private TextBox ZahlEingabe(double wert, double min, double max, Action<double> setzen)
        {
            var tb = new TextBox { Text = wert.ToString("0.##", De), MaxLength = 12 };
            var timer = Verzoegert(delegate
            {
                double v;
                // NumberStyles.Float allows a sign, a decimal point and an exponent, but no group
                // separators, which is why spaces are removed first.
                var gueltig = double.TryParse(tb.Text.Trim().Replace(" ", ""), System.Globalization.NumberStyles.Float, De, out v)
                    && v >= min && v <= max;
                tb.BorderBrush = gueltig ? (Brush)Resources["FeldRand"] : new SolidColorBrush(Rot);
                if (gueltig) setzen(v);
            });
            tb.TextChanged += delegate { timer.Stop(); timer.Start(); };
            return tb;
        }

        /// <summary>
        /// oben is the top margin, so the first heading of a card can sit flush with 0.
        /// </summary>
        private static TextBlock Ueberschrift(string text, double oben)
        {
            return new TextBlock { Text = text, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, oben, 0, 8) };
        }

        /// <summary>
        /// The label and event-list choices are not saved in the settings. They live in local
        /// variables captured by the handlers and exist only in the generated address.
        /// </summary>
        private UIElement KarteWidgets()
        {
            var stapel = new StackPanel();
            stapel.Children.Add(Ueberschrift(T("Labels"), 0));
            stapel.Children.Add(Leise(T("Einzelne Werte wie „Letzter Follower“ als kleine Anzeige, bis zu vier untereinander. Die Werte kommen live aus {0}; „Letzte …“ bleiben auch nach einer neuen Sitzung stehen.", "GlowCast"), 12));
            var checks = new List<CheckBox>();
            // Starts with one label selected, and the handlers never let this list become empty.
            var gewaehlt = new List<string> { "letzter-follower" };
            string pos = "ol", stil = "pille";
            var wrap = new WrapPanel { Margin = new Thickness(0, 10, 0, 4) };
            // Declared before being assigned so the checkbox handlers created in the loop can call
            // it.
            Action sperren = null;
            sperren = delegate
            {
                var voll = gewaehlt.Count >= 4;
                // Once four labels are chosen, only unchecked boxes are disabled, so a chosen
                // label can still be removed.
                foreach (var k in checks) k.IsEnabled = k.IsChecked == true || !voll;
            };
            // LabelArten and LabelNamen are read with the same index, so they have to stay in
            // matching order.
            for (var i = 0; i < LabelArten.Length; i++)
            {
                var art = LabelArten[i];
                var k = new CheckBox
                {
                    Content = T(LabelNamen[i]),
                    IsChecked = gewaehlt.Contains(art),
                    Width = 250, Margin = new Thickness(0, 0, 12, 8),
                };
                // The Contains check keeps a kind from being added twice if Checked fires again.
                k.Checked += delegate { if (!gewaehlt.Contains(art)) gewaehlt.Add(art); sperren(); };
                k.Unchecked += delegate { if (gewaehlt.Count > 1) gewaehlt.Remove(art); sperren(); };
                checks.Add(k);
                wrap.Children.Add(k);
            }
            stapel.Children.Add(wrap);
            stapel.Children.Add(Zeile2(
                Feld(T("Position"), Chips(Ecken6, Ecken6Namen.Select(T).ToArray(), pos, delegate (string v) { pos = v; }, true)),
                Feld(T("Form"), Chips(new[] { "pille", "schlicht" }, new[] { T("Glas-Pille"), T("nur Text") }, stil, delegate (string v) { stil = v; }, true))));
            // With the defaults the address is Basis() +
            // "labels.html?typ=letzter-follower&pos=ol&stil=pille". Several kinds are joined with
            // commas, in the order they were checked.
            stapel.Children.Add(AdressZeile(() => Basis() + "labels.html?typ=" + string.Join(",", gewaehlt) + "&pos=" + pos + "&stil=" + stil));

            // Ereignisliste der Sitzung, als eigene Quelle.
            stapel.Children.Add(Ueberschrift(T("Ereignisliste"), 22));
            // Without Pro access to this page, a notice replaces the whole event-list section.
            if (!Lizenz.SeiteFrei("ereignisse.html"))
            {
                stapel.Children.Add(PremiumSperre(T("Die laufende Liste der letzten Follows, Subs, Raids und Unterstützungen gibt es mit Pro.")));
            }
            else
            {
                var hinweis = Leise(T("Die letzten Follows, Subs, Raids und Unterstützungen der Sitzung, neueste oben."), 12);
                hinweis.Margin = new Thickness(0, 0, 0, 10);
                stapel.Children.Add(hinweis);
                // Entry count ranges from 1 to 10 and starts at 5. With the defaults the address
                // ends in "ereignisse.html?anzahl=5&pos=or".
                int anzahl = 5;
                string ePos = "or";
                stapel.Children.Add(Zeile2(
                    Feld(T("Einträge"), NeuesZahlfeld(anzahl, 1, 10, 1, delegate (int v) { anzahl = v; })),
                    Feld(T("Position"), Chips(new[] { "ol", "or", "ul", "ur" }, new[] { T("oben links"), T("oben rechts"), T("unten links"), T("unten rechts") }, ePos, delegate (string v) { ePos = v; }, true))));
                stapel.Children.Add(AdressZeile(() =>
                    Basis() + "ereignisse.html?anzahl=" + anzahl + "&pos=" + ePos));
            }

            return Karte(T("Widgets"), T("Labels und Ereignisliste, je als eigene Browser-Quelle"), stapel, false);
        }

        /// <summary>
        /// Offline scene card. The title is written on each edit. The schedule is written after a
        /// typing pause. The address is fixed.
        /// </summary>
        private UIElement KarteOffline()
        {
            var e = st.Aktuell;
            var stapel = new StackPanel();
            stapel.Children.Add(Leise(T("Zeig sie in OBS, wenn du nicht live bist, oder nutze sie vor dem Stream. Sie hat dieselbe Gestaltung wie die Pause-Szene deines Designs."), 12));
            stapel.Children.Add(new Border { Height = 8 });
            stapel.Children.Add(Feld(T("Titel"), Eingabe(e.texte.offline, 80, delegate (string v) { st.Aendern(delegate (Einstellungen x) { x.texte.offline = v; }); })));
            // Shown one entry per line. MaxLength allows 7 lines of 62 characters, 434 in all.
            var zp = new TextBox { Text = string.Join(Environment.NewLine, e.zeitplan), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 120, MaxLength = 7 * 62 };
            var timer = Verzoegert(delegate
            {
                st.Aendern(delegate (Einstellungen x)
                {
                    // Splits on '\n' and trims, which also removes the '\r' of Windows line ends.
                    // Empty lines are dropped and only the first seven kept. For example "Mo · 20
                    // Uhr\r\n\r\nDi" becomes two entries.
                    x.zeitplan = zp.Text.Split('\n').Select(z => z.Trim()).Where(z => z.Length > 0).Take(7).ToList();
                });
            });
            zp.TextChanged += delegate { timer.Stop(); timer.Start(); };
            stapel.Children.Add(Feld(T("Zeitplan: eine Zeile pro Termin, höchstens 7 (z. B. „Mittwoch · 20 Uhr · Community-Abend“)"), zp));
            stapel.Children.Add(AdressZeile(() => Basis() + "pause.html?modus=offline"));
            return Karte(T("Offline-Szene"), T("für die Zeit zwischen deinen Streams"), stapel, false);
        }

        /// <summary>
        /// Donation goals show two decimals plus the currency. Other kinds are rounded to whole
        /// numbers. Both use group separators of the interface culture. In an English culture,
        /// 1234.5 for EUR gives "1,234.50 EUR", and 1234.6 for follows gives "1,235".
        /// </summary>
        private static string ZielText(Ziel z, double v)
        {
            return z.art == "spenden" ? v.ToString("N2", Zahlen) + " " + z.waehrung : Math.Round(v).ToString("N0", Zahlen);
        }

        /// <summary>
        /// Three goals with identical controls. Each one's live line, +1/−1 buttons and address use
        /// its own index nr.
        /// </summary>
        private UIElement KarteZiele()
        {
            if (!Lizenz.SeiteFrei("ziel.html"))
                return Karte(T("Ziel-Balken"), null, PremiumSperre(T("Ziel-Balken für Follower, Subs, Bits, Spenden oder einen eigenen Zähler gibt es mit Pro.")), true);
            var stapel = new StackPanel();
            stapel.Children.Add(Leise(T("Drei Ziele, jedes als eigene Browser-Quelle. Gezählt wird ab „Stream gestartet / neue Sitzung“. Was du vorher schon hattest, trägst du als Startwert ein. Test-Alerts zählen nicht mit."), 12));
            for (var i = 0; i < 3; i++)
            {
                // Copied because the for variable is shared across iterations. Without the copy
                // every closure would see 3 and index past the goals.
                var nr = i;
                // Only used for the initial control values. All changes are written to x.ziele[nr]
                // inside st.Aendern.
                var z = st.Aktuell.ziele[nr];
                stapel.Children.Add(Ueberschrift(T("Ziel {0}", nr + 1), nr == 0 ? 14 : 24));
                stapel.Children.Add(Zeile3(
                    Feld(T("Titel"), Eingabe(z.titel, 40, delegate (string v) { st.Aendern(delegate (Einstellungen x) { x.ziele[nr].titel = v; }); })),
                    Feld(T("Zielwert"), ZahlEingabe(z.zielwert, 1, 1000000000, delegate (double v) { st.Aendern(delegate (Einstellungen x) { x.ziele[nr].zielwert = v; }); })),
                    Feld(T("Startwert"), ZahlEingabe(z.startwert, 0, 1000000000, delegate (double v) { st.Aendern(delegate (Einstellungen x) { x.ziele[nr].startwert = v; }); }))));
                stapel.Children.Add(Feld(T("Was zählt"), Chips(Einstellungen.ZielArten, ZielNamen.Select(T).ToArray(), z.art, delegate (string v) { st.Aendern(delegate (Einstellungen x) { x.ziele[nr].art = v; }); }, true)));
                // The currency is stored trimmed and in upper case, so "eur " is saved as "EUR".
                var w = Eingabe(z.waehrung, 3, delegate (string v) { st.Aendern(delegate (Einstellungen x) { x.ziele[nr].waehrung = (v ?? "").Trim().ToUpperInvariant(); }); });
                w.Width = 90; w.HorizontalAlignment = HorizontalAlignment.Left;
                stapel.Children.Add(Feld(T("Währung (nur bei Spenden, z. B. EUR)"), w));
                // Stand = Startwert + in der Sitzung gezählt (außer beim eigenen Zähler).
                var stand = StatusZeile();
                var zeile = new DockPanel();
                var hoch = new Button { Content = "+1", MinWidth = 44, Margin = new Thickness(6, 0, 0, 0), ToolTip = T("Startwert um 1 erhöhen (z. B. für den eigenen Zähler)") };
                var runter = new Button { Content = "−1", MinWidth = 44, Margin = new Thickness(6, 0, 0, 0), ToolTip = T("Startwert um 1 verringern") };
                hoch.Click += delegate { st.Aendern(delegate (Einstellungen x) { x.ziele[nr].startwert = x.ziele[nr].startwert + 1; }); };
                // Decreasing never goes below 0.
                runter.Click += delegate { st.Aendern(delegate (Einstellungen x) { x.ziele[nr].startwert = Math.Max(0, x.ziele[nr].startwert - 1); }); };
                DockPanel.SetDock(hoch, Dock.Right);
                DockPanel.SetDock(runter, Dock.Right);
                zeile.Children.Add(hoch);
                zeile.Children.Add(runter);
                zeile.Children.Add(stand);
                stapel.Children.Add(zeile);
                // Reads st.Aktuell on every refresh, so edits and new session events show up. For
                // example, a start value of 40 plus 12 counted this session against a target of 50
                // gives 52, drawn green with "erreicht". A custom counter ("eigene") uses the
                // start value alone.
                laufendeAnzeigen.Add(delegate
                {
                    var a = st.Aktuell.ziele[nr];
                    var wert = a.startwert + (a.art == "eigene" ? 0 : Zentrale.Sitzung.Summe(a.art, a.waehrung));
                    var erreicht = wert >= a.zielwert;
                    Zeile(stand, erreicht ? Gruen : NeonB, T("Stand: {0} von {1}", ZielText(a, wert), ZielText(a, a.zielwert)) + (erreicht ? " · " + T("erreicht") : ""));
                });
                // The address numbers goals from 1, while the settings list starts at 0.
                stapel.Children.Add(AdressZeile(() => Basis() + "ziel.html?nr=" + (nr + 1)));
            }
            return Karte(T("Ziel-Balken"), T("Follower, Subs, Bits, Spenden oder eigener Zähler"), stapel, false);
        }

        // ---------- Alert-Medien (Pro) ----------
        private static AlertMedium MediumVon(Einstellungen x, string art)
        {
            // Returns the entry for this kind in the settings being changed. A missing or null
            // entry is first replaced by a new default entry stored in x, so writes to the result
            // land in x.
            AlertMedium m;
            if (!x.alertMedien.TryGetValue(art, out m) || m == null) { m = new AlertMedium(); x.alertMedien[art] = m; }
            return m;
        }

        /// <summary>Einstellungen einer Alert-Art: an/aus, Mindestmenge, eigene Zeile, Ton, Bild und ein Test.</summary>
        private UIElement MedienBereich(string art, string name)
        {
            AlertMedium m;
            // Read only: a missing entry means the defaults. Changes go through st.Aendern and
            // MediumVon, which creates the entry in the new copy of the settings.
            if (!st.Aktuell.alertMedien.TryGetValue(art, out m) || m == null) m = new AlertMedium();
            // Wraps each control's change so that f edits this kind's entry inside the settings
            // copy that st.Aendern works on.
            Action<Action<AlertMedium>> aendern = f => st.Aendern(x => f(MediumVon(x, art)));
            var stapel = new StackPanel();
            stapel.Children.Add(Schalter(T("Alert „{0}“ anzeigen", name), m.aktiv, v => aendern(y => y.aktiv = v)));
            // Only the kinds that carry an amount get a minimum, named in the unit of that kind.
            string einheit = art switch
            {
                "geschenk" => "Subs", "raid" => "Raider", "bits" => "Bits", "superchat" or "spende" => "Betrag",
                "geschenk-tiktok" => "Geschenke", "like" => "Likes", "kanalpunkte" => "Punkte", _ => null
            };
            // Kinds without a unit, such as follow, get no minimum field. The others label it in
            // their own unit, for example Bits or Raider.
            if (einheit != null)
                stapel.Children.Add(Feld(T("Erst ab Menge ({0}, 0 = immer)", T(einheit)), ZahlEingabe(m.mindestmenge, 0, 1e9, v => aendern(y => y.mindestmenge = v))));
            stapel.Children.Add(Feld(T("Eigene Zeile unter dem Namen (leer = Standard) · Platzhalter {name} {menge} {monate} {text}"), Eingabe(m.text, 120, v => aendern(y => y.text = v))));
            stapel.Children.Add(MedienWahl(T("Ton"), m.ton, Medien.Ton, T("Töne (*.mp3, *.ogg, *.wav)|*.mp3;*.ogg;*.wav"), n => aendern(y => y.ton = n)));
            stapel.Children.Add(MedienWahl(T("Bild, GIF oder Video"), m.bild, Medien.Bild, T("Bilder und Videos (*.png, *.jpg, *.gif, *.webp, *.webm, *.mp4)|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.webm;*.mp4"), n => aendern(y => y.bild = n)));
            // The test goes out on the platform the kind comes from, as on the page "Test".
            string plattform = art == "superchat" || art == "mitglied" ? "youtube" : art == "spende" ? "test"
                : art == "geschenk-tiktok" || art == "like" || art == "teilen" ? "tiktok" : "twitch";
            // Sends a test for this kind on the platform chosen above. For example "like" goes out
            // on tiktok, "spende" on "test", and any kind not listed on twitch.
            var test = new Button { Content = T("Test-Alert „{0}“", name), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 6) };
            test.Click += (s, e) => TestAlert(art, plattform);
            stapel.Children.Add(test);
            stapel.Children.Add(Leise(T("Test-Alerts beachten an/aus und Mindestmenge und zählen nicht in Ziele."), 11.5));
            return stapel;
        }

        /// <summary>
        /// Eine eigene Datei (Ton oder Bild) wählen: sie wird in die Mediathek übernommen, und
        /// setzen bekommt ihren Namen dort; "" heißt Standard des Designs.
        /// </summary>
        private UIElement MedienWahl(string titel, string wert, string[] endungen, string filter, Action<string> setzen)
        {
            // Shows the current choice and, if importing fails, the reason.
            TextBlock info = Leise("", 12);
            info.VerticalAlignment = VerticalAlignment.Center;
            var waehlen = new Button { Content = T("Datei wählen …"), Margin = new Thickness(8, 0, 0, 0) };
            var standard = new Button { Content = T("Standard"), Margin = new Thickness(8, 0, 0, 0), ToolTip = T("Eigene Datei nicht mehr verwenden") };
            // Also disables "Standard" while the default is already in use.
            Action<string> zeigen = datei =>
            {
                Zeile(info, Grau, string.IsNullOrEmpty(datei) ? T("Standard des Designs") : T("eigene Datei ({0})", datei));
                standard.IsEnabled = !string.IsNullOrEmpty(datei);
            };
            waehlen.Click += (s, e) =>
            {
                var d = new OpenFileDialog { Filter = filter, Title = T("{0} auswählen (höchstens 20 MB)", titel) };
                // A cancelled dialog changes nothing.
                if (d.ShowDialog(this) != true) return;
                // Importieren refuses wrong formats, empty or too large files and content that does
                // not match its extension; the stored choice then stays as it was.
                try
                {
                    // endungen is the allowed list, Medien.Ton or Medien.Bild. The name returned
                    // by the import is what gets stored, not the original path.
                    string datei = Medien.Importieren(d.FileName, endungen);
                    setzen(datei);
                    zeigen(datei);
                }
                catch (InvalidDataException ex) { Zeile(info, Rot, T("Diese Datei geht nicht: {0}", ex.Message)); }
            };
            // An empty string clears the custom file, so the design's default applies.
            standard.Click += (s, e) => { setzen(""); zeigen(""); };
            // Starts with the value saved when the section was built.
            zeigen(wert);
            var zeile = new DockPanel();
            // Docked right in this order: "Standard" at the far right, "Datei wählen …" to its
            // left, and the file line fills the rest.
            DockPanel.SetDock(standard, Dock.Right);
            DockPanel.SetDock(waehlen, Dock.Right);
            zeile.Children.Add(standard);
            zeile.Children.Add(waehlen);
            zeile.Children.Add(info);
            return Feld(titel, zeile);
        }

        /// <summary>
        /// Pro card with one chip row of alert kinds and a section for the chosen kind below it.
        /// Each chip click builds a new MedienBereich, which reads the current settings again.
        /// </summary>
        private UIElement KarteAlertMedien()
        {
            if (!Lizenz.AlertMedienFrei)
                return Karte(T("Alert-Regeln und eigene Medien"), null, PremiumSperre(T("Eigene Töne, Bilder, GIFs und Videos je Alert-Art, eigene Texte und Mindestmengen (z. B. Bits-Alert erst ab 100) gibt es mit Pro.")), true);
            var stapel = new StackPanel();
            stapel.Children.Add(Leise(T("Pro Alert-Art einstellbar. Leer heißt: Standard des Designs. Deine Dateien bleiben auf diesem PC (Ordner „medien“ in den GlowCast-Einstellungen)."), 12));
            var bereich = new ContentControl { Margin = new Thickness(0, 12, 0, 0) };
            stapel.Children.Add(new Border { Height = 8 });
            stapel.Children.Add(Chips(MedienArten, MedienNamen.Select(T).ToArray(), "follow", delegate (string art)
                {
                    // MedienArten and MedienNamen are parallel arrays, so the chip's kind is
                    // looked up by index to find its display name.
                    bereich.Content = MedienBereich(art, T(MedienNamen[Array.IndexOf(MedienArten, art)]));
                }, true));
            // Matches the chip preselected above, so the section and the chip row agree at start.
            bereich.Content = MedienBereich("follow", T("Follow"));
            stapel.Children.Add(bereich);
            return Karte(T("Alert-Regeln und eigene Medien"), T("je Art: an/aus, Mindestmenge, Text, Ton, Bild"), stapel, false);
        }
    }
}

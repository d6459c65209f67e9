/*
 * Handles closing of the main window (hide to the tray, or a real close and shutdown) and a timed
 * snapshot run over the tabs. It also builds the Graphics, Kick and Live pages as stacks of cards.
 * Changes go into the settings through st.Aendern or o.Aendern, and graphics choices are stored
 * through one shared save delegate. The Live cards add delegates to laufendeAnzeigen that build a
 * signature string and redraw only when it differs from the last one. OBS audio source names are
 * fetched on a pool thread and handed back to the UI thread through the Dispatcher.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ElraVel
{
    /// <summary>
    /// Das Hauptfenster mit seinen Reitern.
    /// </summary>
    public partial class StudioFenster : Window
    {
        /// <summary>
        /// In normal mode (snapshot is null), the last edit is committed and settings are saved
        /// first. Then the window either hides (unless beenden is set) or closes for real. In
        /// snapshot mode nothing is saved and no window position is remembered.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (snapshot == null)
            {
                Keyboard.ClearFocus(); // letztes Textfeld festschreiben
                // Saving comes before the hide-or-close decision, so both the hide path and the
                // real close persist the current settings.
                st.SpeichernJetzt();
            }

            if (snapshot == null && !beenden)
            {
                // Schließen blendet das Fenster aus; im Hintergrund läuft alles weiter.
                e.Cancel = true;
                Fensterlage.Merken(this);
                Hide();
                // The balloon appears only while TrayHinweis is true and a tray icon exists.
                if (TrayHinweis && tray != null)
                {
                    // The flag is cleared before the balloon is shown, so later hides show no
                    // balloon while it stays false.
                    TrayHinweis = false;
                    tray.ShowBalloonTip(4000, T("{0} läuft weiter", "ValdeRel"),
                        T("Die Overlays bleiben aktiv. Ganz beenden: Rechtsklick auf das {0}-Symbol im Infobereich → „{0} beenden“.", "ValdeRel"),
                        System.Windows.Forms.ToolTipIcon.None);
                }
                return;
            }

            // A real close also remembers the window position, but only outside snapshot mode,
            // matching the hide path above.
            if (snapshot == null) Fensterlage.Merken(this);
            base.OnClosing(e);
        }

        /// <summary>
        /// Hides and disposes the tray icon, then ends the application only in normal mode. In
        /// snapshot mode, closing the window does not call Shutdown here.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (tray != null)
            {
                tray.Visible = false;
                tray.Dispose();
            }
            base.OnClosed(e);
            // Shutdown is needed because a normal close has to end the whole application, not just
            // this window.
            if (snapshot == null) System.Windows.Application.Current.Shutdown();
        }

        /// <summary>Jeden Reiter kurz zeigen und als Bild festhalten. Für die Prüfung.</summary>
        private void SnapshotStarten()
        {
            // "reiter:0.5" scrollt diesen einen Reiter an die Stelle (0 bis 1),
            // bevor das Bild entsteht.
            double scroll = 0;
            // startReiter is either "alle" or a tab name with an optional ":position". For
            // example, "live:0.5" gives reiter "live" and scroll 0.5.
            string reiter = startReiter;
            int p = startReiter.IndexOf(':');
            // p > 0 means a colon at index 0 is not treated as a separator. If TryParse fails,
            // scroll stays 0.
            if (p > 0)
            {
                double.TryParse(startReiter.Substring(p + 1), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out scroll);
                reiter = startReiter.Substring(0, p);
            }
            // "alle" walks the nine listed tabs; any other value walks just the one parsed tab.
            string[] alleReiter = startReiter == "alle"
                ? new[] { "overlays", "design", "szenen","plattformen", "live", "obs", "test", "grafiken", "lizenz" }
                : new[] { reiter };
            var schritte = new List<KeyValuePair<string, double>>();
            foreach (string r in alleReiter)
            {
                // A single tab gets one step with scroll clamped to 0..1, so "design:1.7" captures
                // at 1.0. For "alle", each tab gets 0, 0.5 and 1.0, which makes 27 steps for nine
                // tabs.
                schritte.Add(new KeyValuePair<string, double>(r, startReiter == "alle" ? 0d : Math.Max(0d, Math.Min(1d, scroll))));
                if (startReiter == "alle") { schritte.Add(new KeyValuePair<string, double>(r, 0.5)); schritte.Add(new KeyValuePair<string, double>(r, 1.0)); }
            }
            // The first tick only shows step 0 and captures nothing (i starts at -1); each later
            // tick captures the step shown on the previous tick, which gives it 0.9 s to render.
            var lauf = new SnapshotLauf { reiter = alleReiter, schritte = schritte, i = -1, fenster = this };
            lauf.t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(0.9) };
            lauf.t.Tick += lauf.Tick;
            lauf.t.Start();
        }
        // Grafiken für den Kanal: Panels, Banner und Offline-Bild

        private UIElement SeiteGrafiken()
        {
            // Without Premium the page holds only a lock card and returns before any saved choice
            // is loaded.
            StackPanel sp = Stapel();
            if (!Lizenz.Premium)
            {
                sp.Children.Add(Karte(T("Kanal-Grafiken"), null, PremiumSperre(T("Mit Pro exportiert {0} Twitch-Panels, Profilbanner, Offline-Bild, Profilbild und YouTube-Banner als PNG, passend zu Design, Thema und Farben deiner Overlays.", "ValdeRel")), true));
                return sp;
            }
            // w holds every choice on this page. Each control writes into w and then calls the
            // shared save delegate.
            Grafiken.Wahl w = Grafiken.WahlLaden();
            var auswahl = new GrafikenAuswahl { w = w, fenster = this };
            // The same delegate goes into auswahl.merken and into the local, so the lambdas below
            // and the GrafikenAuswahl handlers save the same way.
            Action merken = auswahl.merken = auswahl.Merken;

            var art = new StackPanel();
            art.Children.Add(Leise(T("Design, Farben, Name, Untertitel und Social-Links kommen aus dem Reiter „Design“. Ändere dort etwas und exportiere einfach neu."), 12));
            art.Children.Add(new Border { Height = 10 });
            art.Children.Add(Schalter(T("Twitch-Panels (320 × 100) für die Kanalinfos"), w.panels, v => { w.panels = v; merken(); }));
            art.Children.Add(Schalter(T("Twitch-Profilbanner (1200 × 480)"), w.banner, v => { w.banner = v; merken(); }));
            art.Children.Add(Schalter(T("Twitch-Offline-Bild (1920 × 1080)"), w.offline, v => { w.offline = v; merken(); }));
            art.Children.Add(Schalter(T("Profilbild (800 × 800, rund beschneidbar)"), w.profil, v => { w.profil = v; merken(); }));
            art.Children.Add(Schalter(T("YouTube-Banner (2560 × 1440, Inhalt im sicheren Bereich für alle Geräte)"), w.youtube, v => { w.youtube = v; merken(); }));
            sp.Children.Add(Karte(T("Welche Grafiken?"), null, art, false));

            var panels = new StackPanel();
            StackPanel zeilen = new StackPanel();
            // zeilen must be set before auswahl.neu runs, because ZeilenAufbauen fills this panel.
            auswahl.zeilen = zeilen;
            // The rows are rebuilt from scratch whenever the list changes, because deleting shifts
            // every later index that the captured row numbers point to.
            auswahl.neu = auswahl.ZeilenAufbauen;
            panels.Children.Add(zeilen);
            var knoepfe = new WrapPanel();
            var plus = new Button { Content = T("+ Panel"), HorizontalAlignment = HorizontalAlignment.Left };
            var vorgabe = new Button { Content = T("Vorgaben wiederherstellen"), Margin = new Thickness(8, 0, 0, 0) };
            knoepfe.Children.Add(plus);
            knoepfe.Children.Add(vorgabe);
            panels.Children.Add(knoepfe);
            panels.Children.Add(Leise(T("Das Symbol wählt {0} passend zum Text (z. B. Kalender bei „Zeitplan“, Discord-Logo bei „Discord“).", "ValdeRel"), 11.5));
            // The first build of the rows happens only after the target panel and the delegate are
            // set.
            auswahl.neu();
            // There are at most 12 panels. Further clicks do nothing.
            plus.Click += auswahl.PanelHinzufuegen;
            // The defaults replace the list whole and then redraw.
            vorgabe.Click += auswahl.StandardPanelsSetzen;
            sp.Children.Add(Karte(T("Panel-Texte"), T("höchstens 28 Zeichen"), panels, false));

            var offl = new StackPanel();
            offl.Children.Add(Feld(T("Zeitplan-Zeile auf dem Offline-Bild (optional)"),
                Eingabe(w.zeile, 80, v => { w.zeile = v; merken(); })));
            offl.Children.Add(Leise(T("Zum Beispiel „Mo, Mi, Fr ab 19 Uhr“. Leer lassen, wenn keine Zeile erscheinen soll."), 11.5));
            sp.Children.Add(Karte(T("Offline-Bild"), null, offl, false));

            var ziel = new StackPanel();
            // The folder box is read-only; its text changes only through the folder dialog below.
            var ordnerFeld = new TextBox { Text = w.ordner, IsReadOnly = true, FontFamily = new FontFamily("Consolas"), FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
            var waehlen = new Button { Content = T("Ordner wählen …"), Margin = new Thickness(8, 0, 0, 0) };
            // The dialog opens on the current folder. Only OK writes the new path to w and the box
            // and saves; Cancel leaves all three unchanged.
            waehlen.Click += delegate
            {
                var d = new System.Windows.Forms.FolderBrowserDialog();
                d.SelectedPath = w.ordner;
                if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK) { w.ordner = d.SelectedPath; ordnerFeld.Text = w.ordner; merken(); }
            };
            var reihe = new DockPanel();
            DockPanel.SetDock(waehlen, Dock.Right);
            reihe.Children.Add(waehlen);
            reihe.Children.Add(ordnerFeld);
            ziel.Children.Add(Feld(T("Zielordner"), reihe));

            var knoepfe2 = new WrapPanel();
            var los = new Button { Content = T("Exportieren"), Style = (Style)Resources["Primaer"], MinWidth = 140, HorizontalAlignment = HorizontalAlignment.Left };
            // The open-folder button starts collapsed and is passed to GrafikExportVerdrahten
            // along with the status line and the export button.
            var oeffnen = new Button { Content = T("Ordner öffnen"), Margin = new Thickness(8, 0, 0, 0), Visibility = Visibility.Collapsed };
            // Explorer is started with the box text, which always matches w.ordner. Any exception
            // from starting it is dropped, so the click then has no visible effect.
            oeffnen.Click += delegate { try { System.Diagnostics.Process.Start("explorer.exe", ordnerFeld.Text); } catch { } };
            knoepfe2.Children.Add(los);
            knoepfe2.Children.Add(oeffnen);
            ziel.Children.Add(knoepfe2);

            TextBlock status = StatusZeile();
            status.Margin = new Thickness(0, 10, 0, 0);
            ziel.Children.Add(status);
            ziel.Children.Add(Leise(T("Der Export nutzt Microsoft Edge im Hintergrund (Teil von Windows), mit eigenem, temporärem Profil. Vorhandene Dateien gleichen Namens werden ersetzt."), 11.5));
            // Exports the chosen graphics with Edge into w.ordner; a second click cancels.
            GrafikExportVerdrahten(w, status, los, oeffnen);
            sp.Children.Add(Karte(T("Exportieren"), null, ziel, false));
            return sp;
        }

        // Kick verbinden

        private Border KickKarte(Einstellungen e)
        {
            // Each control writes through st.Aendern with a lambda on the configuration. The
            // channel name is trimmed before it is stored.
            StackPanel sp = new StackPanel();
            sp.Children.Add(Schalter(T("Kick verbinden (Chat und Alerts)"), e.plattformen.kick.aktiv,
                v => st.Aendern(c => c.plattformen.kick.aktiv = v)));
            sp.Children.Add(Feld(T("Kanalname (wie in kick.com/kanalname)"), Eingabe(e.plattformen.kick.kanal, 25,
                v => st.Aendern(c => c.plattformen.kick.kanal = v.Trim()))));
            var kickArt = new DockPanel();
            var kickNochmal = new Button { Content = T("Neu verbinden"), Margin = new Thickness(10, 4, 0, 0) };
            kickNochmal.Click += (a, b) => st.KickNeu();
            DockPanel.SetDock(kickNochmal, Dock.Right);
            // The status line goes into the kickStatus field, not a local, so code outside this
            // builder can update it.
            kickStatus = StatusZeile();
            kickArt.Children.Add(kickNochmal);
            kickArt.Children.Add(kickStatus);
            sp.Children.Add(kickArt);
            sp.Children.Add(Leise(T("Kein Login nötig: Chat, Follows, Subs, Geschenk-Subs und KICKs kommen über die offizielle Kick-Schnittstelle. KICKs erscheinen als Bits-Alert, Raids meldet Kick dort nicht."), 12));
            sp.Children.Add(Hinweis(T("Kick schickt Ereignisse nur an eine Adresse im Internet. Deshalb nehmen wir sie auf valderel.studio an und speichern sie dort höchstens 15 Minuten; {0} holt sie alle 2 Sekunden ab. Gespeichert werden nur Namen, Chattexte und Mengen, die ohnehin öffentlich im Kanal zu sehen sind.", "ValdeRel")));
            return Karte(T("Kick"), T("offizielle Schnittstelle"), sp, false);
        }

        // Live-Werkzeuge

        private UIElement SeiteLive()
        {
            // Without Premium only the lock card is shown. Otherwise the cards are added in this
            // fixed order.
            StackPanel sp = Stapel();
            if (!Lizenz.Premium)
            {
                sp.Children.Add(Karte(T("Live-Werkzeuge"), null,
                    PremiumSperre(T("Alerts wiederholen, überspringen und pausieren, Subathon-Timer, Sprachausgabe für Spenden, Shoutouts bei Raids, Werbepausen-Anzeige, Bestenliste und Emote-Wand gibt es mit Pro.")), true));
                return sp;
            }
            sp.Children.Add(KarteWache());
            sp.Children.Add(KarteAlertSteuerung());
            sp.Children.Add(KarteRegie());
            sp.Children.Add(KarteGhost());
            sp.Children.Add(KartePegel());
            sp.Children.Add(KarteUntertitel());
            sp.Children.Add(KarteTimer());
            sp.Children.Add(KarteSprachausgabe());
            sp.Children.Add(KarteShoutout());
            sp.Children.Add(KarteWerbung());
            sp.Children.Add(KarteBestenliste());
            sp.Children.Add(KarteEmoteWand());
            sp.Children.Add(KarteStreamDeck());
            return sp;
        }

        /// <summary>
        /// Looks up art in MedienArten and returns the entry at the same index in MedienNamen, so
        /// both arrays must be parallel. For example, a match at index 2 returns MedienNamen[2].
        /// Any value that is not found returns "Test-Alert".
        /// </summary>
        private static string ArtName(string art)
        {
            int n = Array.IndexOf(MedienArten, art);
            return n < 0 ? "Test-Alert" : MedienNamen[n];
        }

        /// <summary>
        /// Overwrites each button's margin with right and bottom spacing, so buttons that wrap onto
        /// a new line stay evenly spaced.
        /// </summary>
        private static WrapPanel Knopfreihe(params Button[] knoepfe)
        {
            var wp = new WrapPanel { Margin = new Thickness(0, 4, 0, 8) };
            foreach (Button b in knoepfe)
            {
                b.Margin = new Thickness(0, 0, 8, 6);
                wp.Children.Add(b);
            }
            return wp;
        }

        // Stream-Wächter: erinnert daran, was im Stream schiefläuft

        private UIElement KarteWache()
        {
            ObsDienst o = st.Obs;
            ObsEinst obs = o.Einst;
            StackPanel sp = new StackPanel();
            sp.Children.Add(Leise(T("Passt während des Streams auf: stummes Mikro, zu lange in der Start- oder Pause-Szene, ein Raid mitten in der Pause und verlorene Frames. Warnungen erscheinen hier, im OBS-Dock (mit kurzem Ton) und auf dem Stream Deck."), 12));
            TextBlock status = StatusZeile();
            status.Margin = new Thickness(0, 10, 0, 2);
            sp.Children.Add(status);
            TextBlock gesund = StatusZeile();
            gesund.Margin = new Thickness(0, 0, 0, 8);
            sp.Children.Add(gesund);

            var welche = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
            // Wraps Schalter with a fixed width of 340, so the checkboxes line up in columns
            // inside the WrapPanel.
            Func<string, bool, Action<bool>, CheckBox> haken = delegate (string text, bool wert, Action<bool> setzen)
            {
                CheckBox c = Schalter(text, wert, setzen);
                c.Width = 340;
                c.Margin = new Thickness(0, 0, 12, 8);
                return c;
            };
            welche.Children.Add(haken(T("Mikro stumm"), obs.wacheMikro, v => o.Aendern(x => x.wacheMikro = v, false)));
            welche.Children.Add(haken(T("Zu lange in Start- oder Pause-Szene"), obs.wacheSzene, v => o.Aendern(x => x.wacheSzene = v, false)));
            welche.Children.Add(haken(T("Raid kommt in der Pause"), obs.wacheRaid, v => o.Aendern(x => x.wacheRaid = v, false)));
            welche.Children.Add(haken(T("Stream-Gesundheit (verlorene Frames)"), obs.wacheGesundheit, v => o.Aendern(x => x.wacheGesundheit = v, false)));
            sp.Children.Add(Feld(T("Warnen bei"), welche));

            sp.Children.Add(Zeile2(
                Feld(T("Mikro stumm ab (Sekunden)"), NeuesZahlfeld(obs.wacheMikroSek, 5, 600, 5, v => o.Aendern(x => x.wacheMikroSek = v, false))),
                Feld(T("Start-/Pause-Szene ab (Minuten)"), NeuesZahlfeld(obs.wacheSzeneMin, 1, 240, 5, v => o.Aendern(x => x.wacheSzeneMin = v, false)))));

            var mikroBox = new ContentControl();
            sp.Children.Add(Feld(T("Welches Mikro"), mikroBox));
            // Builds two parallel arrays. echt holds the stored values, with "" first for the OBS
            // default microphone; anzeige holds the labels. For namen {"Mic A"}, echt is {"", "Mic
            // A"}. A stored name missing from the list selects "".
            Action<List<string>> zeige = namen =>
            {
                string[] echt = new[] { "" }.Concat(namen).ToArray();
                string[] anzeige = new[] { T("Mikrofon aus den OBS-Audioeinstellungen") }.Concat(namen).ToArray();
                string gewaehlt = Array.IndexOf(echt, o.Einst.wacheMikroName) >= 0 ? o.Einst.wacheMikroName : "";
                mikroBox.Content = Chips(echt, anzeige, gewaehlt, v => o.Aendern(x => x.wacheMikroName = v, false), true);
            };
            // gewählte Quelle als Vorgabe und aktualisierte Liste obendrauf
            zeige(string.IsNullOrEmpty(obs.wacheMikroName) ? new List<string>() : new List<string> { obs.wacheMikroName });
            // Loads input sources only, and calls zeige again with the full list. If OBS is not
            // connected or in preview, nothing is called and only the saved name stays listed.
            AudioQuellenLaden(false, zeige);

            string zuletzt = null;
            laufendeAnzeigen.Add(delegate
            {
                List<Warnung> aktuell = StreamWache.Warnungen;
                var werte = StreamWache.Gesundheit;
                // The signature joins connection state, each warning's id, level and text, and the
                // health JSON. The card redraws only when one of these changes.
                string zeichen = o.Verbunden + "|" + string.Join("|", aktuell.Select(x => x.id + x.stufe + x.text)) + "|" + (werte == null ? "" : Json.Text(werte));
                if (zeichen == zuletzt) return;
                zuletzt = zeichen;
                // Order of precedence: not connected is grey. No warnings is green, with the text
                // depending on Live. Otherwise the line is red if any warning is "rot", else
                // yellow, and lists every warning text.
                if (!o.Verbunden) Zeile(status, Grau, T("Braucht die OBS-Verbindung (Reiter „OBS“)"));
                else if (aktuell.Count == 0) Zeile(status, Gruen, o.Live ? T("Alles in Ordnung") : T("Bereit – überwacht, sobald du live bist"));
                else Zeile(status, aktuell.Any(x => x.stufe == "rot") ? Rot : Gelb, string.Join("  ·  ", aktuell.Select(x => x.text)));
                // Without health values the second line is hidden completely.
                if (werte == null) gesund.Visibility = Visibility.Collapsed;
                else
                {
                    gesund.Visibility = Visibility.Visible;
                    CultureInfo kultur = Sprache.Kultur;
                    // Formats one health key with at most one decimal in the UI culture. A missing
                    // or non-numeric value counts as 0. For example, 2.34 becomes "2.3 %", or "2,3
                    // %" in German.
                    Func<string, string> w = k => (Json.Zahl(werte[k]) ?? 0).ToString("0.#", kultur) + " %";
                    // Only "rot" and "gelb" map to red and yellow; any other value, null included,
                    // shows green.
                    string ampelV = (string)werte["ampel"];
                    // CPU and fps are added only when their keys exist. fps is rounded to a whole
                    // number.
                    Zeile(gesund, ampelV == "rot" ? Rot : ampelV == "gelb" ? Gelb : Gruen,
                        T("Letzte {0} s: Netz {1} · Kodierer {2} · Grafik {3}", werte["fensterSek"], w("netz"), w("kodierer"), w("render"))
                        + (werte["cpu"] != null ? " · CPU " + w("cpu") : "")
                        + (werte["fps"] != null ? " · " + Math.Round(Json.Zahl(werte["fps"]) ?? 0) + " fps" : ""));
                }
            });
            return Karte(T("Stream-Wächter"), T("warnt, bevor deine Zuschauer es merken"), sp, false);
        }

        /// <summary>Lädt die Audioeingänge aus OBS, auf Wunsch auch die Ausgaben, und meldet die Namen im UI-Thread.</summary>
        private void AudioQuellenLaden(bool mitAusgabe, Action<List<string>> fertig)
        {
            // Returns without calling fertig when OBS is not connected or in preview, so callers
            // keep whatever they already show.
            ObsDienst o = st.Obs;
            if (!o.Verbunden || o.Vorschau) return;
            // The request result is waited on with .Result, so the work runs on a pool thread
            // instead of blocking the UI.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                var namen = new List<string>();
                try
                {
                    var liste = Json.Hole(o.Verbindung.Anfrage("GetInputList").Result, "inputs") as IEnumerable;
                    if (liste != null) foreach (var q in liste)
                    {
                        // The unversioned kind is preferred and inputKind is the fallback, so
                        // versioned kind names still match the lists below.
                        string art = Json.Str(q, "unversionedInputKind") ?? Json.Str(q, "inputKind") ?? "";
                        bool eingang = art == "wasapi_input_capture" || art == "dshow_input"
                            || art == "coreaudio_input_capture" || art == "pulse_input_capture";
                        bool ausgabe = art == "wasapi_output_capture" || art == "coreaudio_output_capture"
                            || art == "pulse_output_capture" || art == "wasapi_process_output_capture";
                        // Input captures are always kept; output and application-audio captures
                        // only when mitAusgabe is true.
                        if (eingang || (mitAusgabe && ausgabe)) namen.Add(Json.Str(q, "inputName"));
                    }
                }
                catch (Exception) { return; }
                // Null names are dropped and duplicates collapsed, then fertig runs on the UI
                // thread through the Dispatcher.
                Dispatcher.BeginInvoke(new Action(() => fertig(namen.Where(n => n != null).Distinct().ToList())));
            });
        }

        // Audioreaktiver Webcam-Rahmen: leuchtet mit der Stimme des Sprechers

        private UIElement KartePegel()
        {
            // Unlike the watchdog card, the source list here also includes output captures, and
            // the choice is stored in st.Aktuell.pegel instead of the OBS settings.
            ObsDienst o = st.Obs;
            StackPanel sp = new StackPanel();
            sp.Children.Add(Leise(T("Der Webcam-Rahmen im Ingame- und Just-Chatting-Overlay leuchtet mit deiner Stimme: je lauter, desto heller. ValdeRel liest dafür den Pegel der gewählten Audioquelle aus OBS, solange der Schalter an ist. Es wird nichts aufgenommen."), 12));
            TextBlock status = StatusZeile();
            status.Margin = new Thickness(0, 10, 0, 6);
            sp.Children.Add(status);

            sp.Children.Add(Schalter(T("Rahmen reagiert auf die Stimme"), st.Aktuell.pegel.aktiv,
                v => st.Aendern(c => c.pegel.aktiv = v)));

            ContentControl quelleBox = new ContentControl();
            sp.Children.Add(Feld(T("Audioquelle"), quelleBox));
            Action<List<string>> zeige = delegate (List<string> namen)
            {
                string[] echt = new[] { "" }.Concat(namen).ToArray();
                // Oben steht immer das Mikrofon aus OBS, die Liste dahinter ist nachgeladen.
                string[] anzeige = new[] { T("Mikrofon aus den OBS-Audioeinstellungen") }.Concat(namen).ToArray();
                // A saved source that OBS no longer reports falls back to "", the OBS default
                // microphone.
                string gewaehlt = Array.IndexOf(echt, st.Aktuell.pegel.quelle) >= 0 ? st.Aktuell.pegel.quelle : "";
                quelleBox.Content = Chips(echt, anzeige, gewaehlt,
                    v => st.Aendern(c => c.pegel.quelle = v), true);
            };
            // gewählte Quelle als Vorgabe und aktualisierte Liste obendrauf
            string gemerkt = st.Aktuell.pegel.quelle;
            zeige(string.IsNullOrEmpty(gemerkt) ? new List<string>() : new List<string> { gemerkt });
            AudioQuellenLaden(true, zeige);
            // The sensitivity values are the strings "1" to "3". The stored int is written and
            // parsed back with the invariant culture, so the selected chip matches in any UI
            // language.
            sp.Children.Add(Feld(T("Empfindlichkeit"), Chips(new[] { "1", "2", "3" },
                new[] { T("gering (ab −40 dB)"), T("mittel (ab −50 dB)"), T("hoch (ab −60 dB)") },
                st.Aktuell.pegel.empfindlichkeit.ToString(CultureInfo.InvariantCulture),
                v => st.Aendern(c => c.pegel.empfindlichkeit = int.Parse(v, CultureInfo.InvariantCulture)), true)));

            string zuletzt = null;
            laufendeAnzeigen.Add(delegate
            {
                PegelEinst p = st.Aktuell.pegel;
                double pegel = AudioPegel.Letzter;
                // Order of precedence: missing connection, then switch off, then the live level.
                // The level is scaled to whole percent, so 0.374 shows "37 %".
                string zeichen = !o.Verbunden ? T("Braucht die OBS-Verbindung (Reiter „OBS“)")
                    : !p.aktiv ? T("aus")
                    : T("Pegel jetzt: {0} %", Math.Round(pegel * 100));
                // The status text itself is the signature, so the line redraws only when the
                // rounded percentage or the state changes.
                if (zeichen == zuletzt) return;
                zuletzt = zeichen;
                Zeile(status, !o.Verbunden || !p.aktiv ? Grau : Gruen, zeichen);
            });
            return Karte(T("Audio-reaktiver Rahmen"), T("Webcam-Rahmen leuchtet mit der Stimme"), sp, false);
        }
    }
}

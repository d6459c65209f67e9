/*
 * Builds the start page of the studio window and the overlay-level card as stacks of WPF cards.
 * Most cards register a refresh action in laufendeAnzeigen, which redraws their live text from
 * StreamLevel, Probestream, Impulse or the onboarding steps. Onboarding progress comes from
 * Schritte, which reads the saved settings in st.Aktuell and the platform connection states.
 * KarteStartklar, EinstiegOffen and the checklist all rely on that one list. The Startklar and
 * Technik-Check cards share the checkStarten field, which the Technik-Check card assigns, so the
 * checklist button can start the same check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using WinFormsClipboard = System.Windows.Forms.Clipboard;

namespace ElraVel
{
    public partial class StudioFenster : Window
    {
        /// <summary>
        /// Builds the overlay-level card: an on/off switch, four point thresholds for stages 2 to
        /// 5, a live status line, a reset button and the overlay address with an optional corner
        /// parameter. Every saved change is followed by StreamLevel.Melden().
        /// </summary>
        UIElement KarteLevel()
        {
            var lv = st.Aktuell.level;
            var box = new StackPanel();
            box.Children.Add(Leise(T("Jede Unterstützung bringt Punkte, und mit jeder Stufe (1 bis 5) leuchten alle deine Overlays stärker – jedes Design mit seinen eigenen Hype-Effekten. Beim Aufstieg feiert die Quelle „Overlay-Level“. Eine neue Sitzung beginnt wieder bei Stufe 1."), 12));
            box.Children.Add(new Border { Height = 8 });
            box.Children.Add(Schalter(T("Overlay-Level einschalten"), lv.aktiv, v =>
            {
                st.Aendern(x => x.level.aktiv = v);
                StreamLevel.Melden();
            }));
            // Thresholds are edited in a fixed four-slot working copy. CopyTo throws if the saved
            // list has more than four entries, and slots it does not fill stay 0.
            var s = new double[4];
            lv.schwellen.CopyTo(s, 0);
            var status = StatusZeile();
            // Each edit first writes into the working copy and then checks it. The values must be
            // positive and strictly rising, for example 100, 250, 500, 1000. A rejected edit stays
            // in s, so later edits are checked against it, but nothing is saved until all four are
            // valid again.
            Action<int, double> setzen = (i, v) =>
            {
                s[i] = v;
                bool ok = s[0] > 0 && s[1] > s[0] && s[2] > s[1] && s[3] > s[2];
                if (!ok) { Zeile(status, Gelb, T("Jede Stufe braucht mehr Punkte als die vorige")); return; }
                // ToList hands the settings a new list, so later edits to s do not change the
                // saved thresholds behind st.Aendern's back.
                st.Aendern(x => x.level.schwellen = s.ToList());
                StreamLevel.Melden();
            };
            var felder = new UIElement[4];
            for (int i = 0; i < 4; i++)
            {
                // Copied into k so that each field's callback writes its own slot; the loop
                // variable would otherwise be shared by all four closures.
                int k = i;
                // Field i is the threshold for stage i + 2, because stage 1 needs no threshold.
                // Input is limited to 1 through 1,000,000,000.
                felder[i] = Feld(T("Stufe {0} ab Punkten", i + 2), ZahlEingabe(s[i], 1, 1000000000, v => setzen(k, v)));
            }
            box.Children.Add(Zeile2(felder[0], felder[1]));
            box.Children.Add(Zeile2(felder[2], felder[3]));
            box.Children.Add(status);
            var neu = new Button { Content = T("Zurück auf Stufe 1"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 10) };
            neu.Click += (sn, ev) => StreamLevel.SitzungNeu();
            box.Children.Add(neu);
            // Holds the last text shown, so the periodic refresh only redraws the status line when
            // the level or points actually changed. The same line also shows the validation
            // warning, and the next changed live text replaces it.
            string zuletzt = null;
            laufendeAnzeigen.Add(() =>
            {
                var o = StreamLevel.Objekt();
                var kult = Sprache.Kultur;
                // Points are formatted with at most one decimal in the current UI culture. For
                // example, 12.34 shows as "12.3" and 12.0 as "12".
                string txt = !(bool)o["aktiv"] ? T("aus") : T("Stufe {0} · {1} Punkte", o["stufe"], StreamLevel.Xp.ToString("0.#", kult));
                if (txt == zuletzt) return;
                zuletzt = txt;
                Zeile(status, (bool)o["aktiv"] ? Gruen : Grau, txt);
            });
            // The position chip only changes the copied address. "ol" is the default and adds no
            // query, so any other corner appends ?pos=<value>.
            var pos = "ol";
            box.Children.Add(Feld(T("Position"), Chips(Ecken4, Ecken4Namen.Select(T).ToArray(), pos, v => pos = v, true)));
            box.Children.Add(AdressZeile(() => Basis() + "level.html" + (pos == "ol" ? "" : "?pos=" + pos)));
            return Karte(T("Overlay-Level"), T("der Stream steigt mit seiner Community auf"), box);
        }

        /// <summary>
        /// The onboarding stays open until the user hides it or all seven steps are done. 7 is the
        /// number of entries that Schritte returns.
        /// </summary>
        bool EinstiegOffen()
        {
            var e = st.Aktuell;
            return !e.einstieg.ausgeblendet && SchritteErledigt() < 7;
        }

        int SchritteErledigt() => Schritte().Count(s => s.Value);

        /// <summary>
        /// Returns the onboarding steps in display order as key and done-flag pairs. The keys must
        /// match the texte dictionary in KarteStartklar.
        /// </summary>
        List<KeyValuePair<string, bool>> Schritte()
        {
            var e = st.Aktuell;
            // A platform counts as connected if any of the four integrations reports Verbunden.
            bool verbunden = st.Twitch.Zustand == Zustand.Verbunden || st.YouTube.Zustand == Zustand.Verbunden
                          || st.Kick.Zustand == Zustand.Verbunden || st.TikFinity.Zustand == Zustand.Verbunden;
            return new List<KeyValuePair<string, bool>>
            {
                new KeyValuePair<string, bool>("name", !string.IsNullOrWhiteSpace(e.name) && e.name != new Einstellungen().name),
                new KeyValuePair<string, bool>("plattform", verbunden),
                new KeyValuePair<string, bool>("design", e.einstieg.design),
                new KeyValuePair<string, bool>("overlays", e.einstieg.overlays),
                new KeyValuePair<string, bool>("alert", e.einstieg.testAlert),
                new KeyValuePair<string, bool>("check", e.einstieg.check),
                new KeyValuePair<string, bool>("probe", e.einstieg.probe),
            };
        }

        /// <summary>
        /// Stacks the start page's cards in a fixed order. KarteStartklar is built before
        /// KarteTechnikCheck, so checkStarten is still unset at that point.
        /// </summary>
        UIElement SeiteStart()
        {
            var box = Stapel();
            box.Children.Add(KarteStartklar());
            box.Children.Add(KarteTechnikCheck());
            box.Children.Add(KarteProbestream());
            box.Children.Add(KarteImpulse());
            box.Children.Add(KarteAffiliate());
            box.Children.Add(KarteAuswertung());
            box.Children.Add(KarteLeitfaden());
            return box;
        }

        static Ellipse Punkt(Color c) => new Ellipse { Width = 10, Height = 10, Fill = new SolidColorBrush(c), Margin = new Thickness(0, 5, 10, 0), VerticalAlignment = VerticalAlignment.Top };

        /// <summary>
        /// Draws a progress bar with rounded ends. The inner bar's width is set whenever the outer
        /// bar resizes, to the share clamped to 0..1 times the outer width. For example, 3/7 of 350
        /// px gives 150 px. Until the first resize the inner bar has no width set.
        /// </summary>
        static Border Balken(double anteil, Color farbe)
        {
            var innen = new Border { CornerRadius = new CornerRadius(4), Background = new SolidColorBrush(farbe), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Height = 8 };
            var aussen = new Border { CornerRadius = new CornerRadius(4), Background = Widgets.Glas.Weiss(24), Height = 8, Child = innen, Margin = new Thickness(0, 6, 0, 0) };
            aussen.SizeChanged += (sn, ev) => innen.Width = Math.Max(0, Math.Min(1, anteil)) * aussen.ActualWidth;
            return aussen;
        }

        /// <summary>
        /// Builds the seven-step checklist with a header, a progress bar and one row per step. Open
        /// steps get a button that leads to the matching page or action.
        /// </summary>
        UIElement KarteStartklar()
        {
            var box = new StackPanel();
            var kopf = Leise("", 12.5);
            var balkenPlatz = new ContentControl();
            var liste = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            box.Children.Add(kopf);
            box.Children.Add(balkenPlatz);
            box.Children.Add(liste);
            // Holds the title, hint and button label for each step key. A key returned by Schritte
            // without an entry here would throw on lookup.
            var texte = new Dictionary<string, string[]>
            {
                {"name", new[]{T("Namen eintragen"), T("Dein Name erscheint in allen Szenen."), T("Zum Namen")}},
                {"plattform", new[]{T("Plattform verbinden"), T("Twitch, YouTube, Kick oder TikTok LIVE – damit Chat und Alerts ankommen."), T("Plattformen")}},
                {"design", new[]{T("Design aussuchen"), T("Ein Klick ändert alle Overlays gleichzeitig."), T("Designs")}},
                {"overlays", new[]{T("Overlays in OBS einfügen"), T("Adresse kopieren und in OBS als Browserquelle einfügen. Erledigt, sobald OBS ein Overlay geöffnet hat."), T("Overlays")}},
                {"alert", new[]{T("Test-Alert ansehen"), T("Prüf, ob Alerts in OBS erscheinen und zu hören sind."), T("Test-Alert senden")}},
                {"check", new[]{T("Technik-Check machen"), T("Upload, Overlays und – mit Pro – Mikro, Bitrate und Leistung in OBS."), T("Check starten")}},
                {"probe", new[]{T("Probestream machen"), T("Fünf Minuten üben mit erfundenem Chat und Test-Alerts."), T("Probestream starten")}},
            };
            // Declared before aktualisieren and assigned below, so that the row buttons created
            // there can call it once it exists.
            Action<string> aktion = null;
            // Starts at -1 so the first call always builds the list.
            int stand = -1;
            Action aktualisieren = () =>
            {
                var schritte = Schritte();
                int n = schritte.Count(x => x.Value);
                // The list is rebuilt only when the count of finished steps changes. The check for
                // existing children keeps an empty list from being treated as up to date.
                if (n == stand && liste.Children.Count > 0) return;
                stand = n;
                kopf.Text = n == schritte.Count ? T("Alles erledigt – du bist startklar. Viel Spaß bei deinem ersten Stream!") : T("{0} von {1} Schritten erledigt. Arbeite dich einfach von oben nach unten durch.", n, schritte.Count);
                // The bar turns green once every step is done, for example 7/7. Before that it
                // uses NeonB, for example 3/7.
                balkenPlatz.Content = Balken((double)n / schritte.Count, n == schritte.Count ? Gruen : NeonB);
                liste.Children.Clear();
                int zaehler = 0;
                foreach (var s in schritte)
                {
                    // Numbering counts every step, finished or not, so open steps keep their
                    // position number 1 to 7.
                    zaehler++;
                    var t = texte[s.Key];
                    var grid = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
                    var kreis = new Border
                    {
                        Width = 24,
                        Height = 24,
                        CornerRadius = new CornerRadius(12),
                        Margin = new Thickness(0, 0, 12, 0),
                        VerticalAlignment = System.Windows.VerticalAlignment.Top,
                        Background = s.Value ? new SolidColorBrush(Gruen) : (Brush)Resources["NeonVerlauf"],
                        Child = new TextBlock
                        {
                            Text = s.Value ? "" : zaehler.ToString(CultureInfo.InvariantCulture),
                            FontFamily = s.Value ? new FontFamily("Segoe MDL2 Assets") : FontFamily,
                            FontSize = 12,
                            FontWeight = FontWeights.Bold,
                            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    };
                    DockPanel.SetDock(kreis, Dock.Left);
                    grid.Children.Add(kreis);
                    // Finished steps get no button and no hint, and their title is dimmed to 60%
                    // opacity.
                    if (!s.Value)
                    {
                        string key = s.Key;
                        var knopf = new Button { Content = t[2], Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center, MinWidth = 120 };
                        knopf.Click += (sn, ev) => aktion(key);
                        DockPanel.SetDock(knopf, Dock.Right);
                        grid.Children.Add(knopf);
                    }
                    var text = new StackPanel();
                    text.Children.Add(new TextBlock { Text = t[0], FontSize = 13.5, FontWeight = FontWeights.SemiBold, Opacity = s.Value ? 0.6 : 1 });
                    if (!s.Value) text.Children.Add(Leise(t[1]));
                    grid.Children.Add(text);
                    liste.Children.Add(grid);
                }
            };
            aktion = new Action<string>(k =>
            {
                switch (k)
                {
                    // The name step opens the "design" page, the same one the design step opens.
                    case "name": Zeige("design"); break;
                    case "plattform": Zeige("plattformen"); break;
                    case "design": Zeige("design"); break;
                    // With Lizenz.ObsFrei the overlays step goes to the "obs" page instead of
                    // "overlays".
                    case "overlays": Zeige(Lizenz.ObsFrei ? "obs" : "overlays"); break;
                    case "alert": TestAlert("follow", "twitch"); break;
                    // The null check covers clicks made before KarteTechnikCheck has assigned
                    // checkStarten.
                    case "check": if (checkStarten != null) checkStarten(); break;
                    case "probe": ProbestreamStarten(); break;
                }
            });
            laufendeAnzeigen.Add(aktualisieren);
            aktualisieren();
            // This checkbox writes einstieg.ausgeblendet, the flag EinstiegOffen reads to decide
            // whether the onboarding stays open.
            var aus = new CheckBox { Content = T("Beim Öffnen von ValdeRel nicht mehr hier anfangen"), IsChecked = st.Aktuell.einstieg.ausgeblendet, Margin = new Thickness(0, 6, 0, 0) };
            aus.Checked += (sn, ev) => st.Aendern(x => x.einstieg.ausgeblendet = true);
            aus.Unchecked += (sn, ev) => st.Aendern(x => x.einstieg.ausgeblendet = false);
            box.Children.Add(aus);
            return Karte(T("Startklar in 7 Schritten"), T("für deinen ersten Stream"), box);
        }

        /// <summary>
        /// Builds the Technik-Check card. A TechnikPruefung object holds the button, the status
        /// text and the result panel, and its Pruefen method is stored in checkStarten so the
        /// checklist can start the same check.
        /// </summary>
        UIElement KarteTechnikCheck()
        {
            var box = new StackPanel();
            box.Children.Add(Leise(T("Prüft in etwa 20 Sekunden, ob alles bereit ist, und sagt dir in einfachen Worten, was du ändern solltest. Der Upload wird mit Testdaten an valderel.studio gemessen."), 12.5));
            var knopf = new Button { Content = T("Check starten"), Style = (Style)Resources["Primaer"], HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) };
            var status = new TextBlock { FontSize = 13, Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(NeonB) };
            var ergebnis = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            box.Children.Add(knopf); box.Children.Add(status); box.Children.Add(ergebnis);
            checkStarten = new TechnikPruefung { knopf = knopf, status = status, ergebnis = ergebnis, fenster = this }.Pruefen;
            knopf.Click += (sn, ev) => checkStarten();
            return Karte(T("Technik-Check"), T("bin ich startklar?"), box);
        }

        /// <summary>
        /// Renders one check result as a row: a colored dot, a title and text, and an optional
        /// action button. Stages map to colors as ok to green, problem to red and pro to NeonA; any
        /// other stage is yellow.
        /// </summary>
        FrameworkElement PruefZeile(Pruefpunkt p)
        {
            var farbeLampe = p.Stufe == "ok" ? Gruen : p.Stufe == "problem" ? Rot : p.Stufe == "pro" ? NeonA : Gelb;
            var grid = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            var punkt = Punkt(farbeLampe);
            DockPanel.SetDock(punkt, Dock.Left);
            grid.Children.Add(punkt);
            if (!string.IsNullOrEmpty(p.Aktion))
            {
                Button knopf = null;
                string a = p.Aktion;
                // Actions starting with "reiter:" open a page named by the rest of the string. For
                // example, "reiter:obs" targets "obs".
                if (a.StartsWith("reiter:", StringComparison.Ordinal))
                {
                    string ziel = a.Substring(7);
                    knopf = new Button { Content = T("Öffnen") };
                    knopf.Click += new ZielKlick { ziel = ziel, fenster = this }.Klick;
                }
                else
                {
                    // Any other action is read as an integer kbps value starting at its ninth
                    // character. int.Parse throws if that part is not a plain integer.
                    int kbps = int.Parse(a.Substring(8), CultureInfo.InvariantCulture);
                    knopf = new Button { Content = T("In OBS auf {0} kbps stellen", kbps) };
                    knopf.Click += new BitrateKlick { knopf = knopf, kbps = kbps, fenster = this }.Klick;
                }
                knopf.Margin = new Thickness(10, 0, 0, 0);
                knopf.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                DockPanel.SetDock(knopf, Dock.Right);
                grid.Children.Add(knopf);
            }
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = p.Titel, FontSize = 13.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            text.Children.Add(Leise(p.Text));
            // Results limited to Pro get an extra button that opens the license page.
            if (p.Stufe == "pro")
            {
                var pro = new Button { Content = T("Pro ansehen"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
                pro.Click += (sn, ev) => Zeige("lizenz");
                text.Children.Add(pro);
            }
            grid.Children.Add(text);
            return grid;
        }

        /// <summary>
        /// Starts a practice stream of the standard length and marks the onboarding step as done.
        /// The write happens only the first time, so later starts do not call st.Aendern.
        /// </summary>
        void ProbestreamStarten()
        {
            Probestream.Starten(Probestream.StandardMinuten);
            if (!st.Aktuell.einstieg.probe) st.Aendern(x => x.einstieg.probe = true);
        }

        UIElement KarteProbestream()
        {
            var box = new StackPanel();
            box.Children.Add(Leise(T("Fünf Minuten Übung ohne Publikum: Erfundene Zuschauer schreiben im Chat, dazwischen kommen Test-Alerts – in deinen echten Overlays in OBS. Nichts davon zählt in Statistik, Zielen oder Bestenliste. Ideal, um Reden, Szenenwechsel und den Blick auf den Chat zu üben."), 12.5));
            var zeile = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            var knopf = new Button { Style = (Style)Resources["Primaer"] };
            var rest = new TextBlock { FontSize = 13, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0), Foreground = new SolidColorBrush(NeonB) };
            zeile.Children.Add(knopf);
            zeile.Children.Add(rest);
            box.Children.Add(zeile);
            // One button both starts and stops the stream, depending on Probestream.Laeuft at the
            // moment of the click.
            knopf.Click += (sn, ev) => { if (Probestream.Laeuft) Probestream.Stoppen(); else ProbestreamStarten(); };
            Action aktualisieren = () =>
            {
                bool laeuft = Probestream.Laeuft;
                knopf.Content = laeuft ? T("Probestream beenden") : T("Probestream starten (5 Minuten)");
                int rs = Probestream.RestSek;
                // Remaining seconds are shown as m:ss. For example, 185 becomes "3:05"; when the
                // stream is not running the text is empty.
                rest.Text = laeuft ? T("läuft noch {0}:{1}", rs / 60, (rs % 60).ToString("00", CultureInfo.InvariantCulture)) : "";
            };
            laufendeAnzeigen.Add(aktualisieren);
            aktualisieren();
            return Karte(T("Probestream"), T("üben ohne Publikum"), box);
        }

        /// <summary>
        /// Builds the conversation-prompt card. A chip picks the scene, each scene change or button
        /// click fetches the next prompt for it, and a periodic check marks long chat silence.
        /// </summary>
        UIElement KarteImpulse()
        {
            var box = new StackPanel();
            box.Children.Add(Leise(T("Wenn der Chat still ist: Hier steht immer eine Frage oder ein Thema, mit dem du ins Gespräch kommst. Nur du siehst das, nicht deine Zuschauer."), 12.5));
            // The selected scene lives only in this closure. The chip callback updates it before
            // asking Impulse for the next prompt.
            string szene = "allgemein";
            var text = new TextBlock { FontSize = 17, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 6) };
            var still = Leise("");
            Action neu = () => text.Text = Impulse.Naechster(szene);
            box.Children.Add(Chips(new[] { "allgemein", "start", "ingame", "pause" }, new[] { T("Allgemein"), T("Start"), T("Ingame"), T("Pause") }, szene, v => { szene = v; neu(); }, true));
            box.Children.Add(text);
            box.Children.Add(still);
            var los = new Button { Content = T("Nächster Impuls"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
            los.Click += (sn, ev) => neu();
            box.Children.Add(los);
            if (Lizenz.ObsFrei) box.Children.Add(Leise(T("Die Impulse stehen auch im OBS-Dock – dann hast du sie beim Streamen direkt im Blick."), 11.5));
            neu();
            laufendeAnzeigen.Add(() =>
            {
                int sek = Impulse.ChatStillSek;
                // The hint appears from 180 seconds of silence, with whole minutes rounded down.
                // For example, 250 seconds shows 4 minutes, while shorter silences clear the text
                // and reset the color to gray.
                still.Text = sek >= 180 ? T("Der Chat ist seit {0} Minuten still – ein guter Moment für diesen Impuls.", sek / 60) : "";
                still.Foreground = new SolidColorBrush(sek >= 180 ? Orange : Color.FromRgb(0x9A, 0xA0, 0xBD));
            });
            return Karte(T("Gesprächs-Impulse"), T("gegen den leeren Chat"), box);
        }

        /// <summary>
        /// Builds the Twitch-Affiliate progress card. An AffiliateFortschritt object owns the
        /// content panel and the refresh button and gets its own Laden method as the load delegate.
        /// </summary>
        UIElement KarteAffiliate()
        {
            var box = new StackPanel();
            var inhalt = new StackPanel();
            var aktualisieren = new Button { Content = T("Aktualisieren"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
            box.Children.Add(inhalt);
            box.Children.Add(aktualisieren);
            box.Children.Add(Leise(T("Bedingungen laut Twitch seit Juni 2026: 25 Follower, 4 Stunden Stream an 4 verschiedenen Tagen und an 4 Tagen im Schnitt mindestens 3 Zuschauer, in den letzten 30 Tagen. ValdeRel zählt Streamzeit und Zuschauer, solange es läuft und du bei Twitch angemeldet bist. Den offiziellen Stand zeigt Twitch im Creator Dashboard unter „Erfolge“."), 11.5));
            var fortschritt = new AffiliateFortschritt { inhalt = inhalt, aktualisieren = aktualisieren, fenster = this };
            fortschritt.laden = fortschritt.Laden;
            aktualisieren.Click += fortschritt.AktualisierenKlick;
            // The first load is queued on the dispatcher, so the card is returned and added to the
            // page before loading starts.
            Dispatcher.BeginInvoke(new Action(() => { fortschritt.laden(); }));
            return Karte(T("Weg zum Twitch-Affiliate"), T("dein erster großer Meilenstein"), box);
        }

        /// <summary>
        /// Builds the last-stream analysis card and redraws it each time Statistik.Geaendert fires.
        /// BeginInvoke queues the redraw on the window's dispatcher thread, and each call of this
        /// method attaches a further handler.
        /// </summary>
        UIElement KarteAuswertung()
        {
            var inhalt = new StackPanel();
            Action zeigen = () => AuswertungZeigen(inhalt);
            Statistik.Geaendert += () => Dispatcher.BeginInvoke(new Action(zeigen));
            zeigen();
            return Karte(T("Dein letzter Stream"), T("Auswertung mit Tipps"), inhalt);
        }
    }
}

/*
 * Builds and refreshes parts of the studio window: a status pass for the OBS connection, a card of
 * unlockable overlay designs with a code field, and a card for making vertical clips.
 * ObsStatusAktualisieren reads st.Obs and writes colours and text into window controls, and it
 * checks several of them for null before using them. The card builders create controls whose
 * handlers write back through st.Aendern; the design card then calls NeuAufbauen to rebuild the
 * window. The clip card registers ClipBauer.Pruefen in laufendeAnzeigen so that it is called again
 * later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ElraVel
{
    public partial class StudioFenster
    {
        // ---------------------------------------------------------- OBS

        void ObsStatusAktualisieren()
        {
            var obs = st.Obs;
            // Without an OBS object the whole refresh is skipped, including the scene buttons and
            // the dock URL.
            if (obs == null) return;

            // Without the license flag, only the compact indicator is set to grey "Pro", and the
            // detailed panel is left unchanged.
            if (!Lizenz.ObsFrei)
            {
                if (sObs != null) sObs.Setzen(Grau, "Pro");
                return;
            }

            Color farbe;
            string anzeige;
            // Preview mode is treated like a live connection for the compact indicator. Live wins
            // over recording: when both are on, the indicator shows red "LIVE" with the stream
            // duration and not "Aufnahme".
            if (obs.Vorschau || obs.Verbindung.Zustand == Zustand.Verbunden)
            {
                farbe = obs.Live ? Rot : Gruen;
                anzeige = obs.Live ? "LIVE " + Dauer(obs.StreamDauer)
                        : obs.Aufnahme ? T("Aufnahme") : T("verbunden");
            }
            else
            {
                // This is reached only when the code is neither in preview nor connected. Fehler
                // maps to red, Verbindet maps to yellow, and every other state maps to grey "aus".
                switch (obs.Verbindung.Zustand)
                {
                    case Zustand.Fehler: farbe = Rot; anzeige = T("Problem"); break;
                    case Zustand.Verbindet: farbe = Gelb; anzeige = T("verbindet …"); break;
                    default: farbe = Grau; anzeige = T("aus"); break;
                }
            }
            if (sObs != null) sObs.Setzen(farbe, anzeige);

            if (obsStatus == null) return;
            // The dot is green whenever obs.Verbunden is true and otherwise uses the colour chosen
            // above. In preview, the connection's own status text is replaced by a fixed
            // "connected" line.
            Zeile(obsStatus, obs.Verbunden ? Gruen : farbe,
                  obs.Vorschau ? T("verbunden · OBS {0} · WebSocket {1}", "31.1.2", "5.5.4")
                               : obs.Verbindung.StatusText);
            if (obsPasswortInfo != null)
                obsPasswortInfo.Text = obs.HatPasswort
                    ? T("Ein Passwort ist verschlüsselt gespeichert. Zum Ändern einfach neu einfügen.")
                    : T("Noch kein Passwort gespeichert.");

            // ok comes from obs.Verbunden rather than from the preview-or-connected test used for
            // the indicator, and it gates the scene line, the live line and the scene buttons.
            bool ok = obs.Verbunden;
            // The preview scene is appended only in studio mode and only when a preview scene name
            // exists. A missing program scene shows as a dash.
            obsSzene.Text = ok ? T("Szene: {0}", obs.ProgrammSzene ?? "–")
                               + (obs.StudioModus && obs.VorschauSzene != null
                                  ? "   ·   " + T("Vorschau: {0}", obs.VorschauSzene) : "")
                               : T("Szene: {0}", "–");

            // Collects the live and recording parts. When not connected, the list stays empty and
            // obsLive shows an empty string.
            var live = new List<string>();
            if (ok)
            {
                live.Add(obs.Live ? "● LIVE " + Dauer(obs.StreamDauer)
                                  : "○ " + T("nicht live"));
                if (obs.Aufnahme) live.Add("● " + T("Aufnahme") + " " + Dauer(obs.AufnahmeDauer));
            }
            obsLive.Text = string.Join("    ", live);
            // The text is red only when connected and live, and a fixed muted colour otherwise.
            obsLive.Foreground = new SolidColorBrush(ok && obs.Live ? Rot : Color.FromRgb(0x9A, 0xA0, 0xBD));

            foreach (var kv in obsSzenenKnoepfe)
            {
                // A button is highlighted when its scene, looked up through ObsPlan by the
                // button's key, matches the current program scene.
                bool aktiv = ok && ObsPlan.SzeneMitId(kv.Key).Hat(obs.ProgrammSzene);
                // The style is assigned or cleared only when it differs from the current one.
                // Clearing checks ReadLocalValue, so buttons that have no local style are left
                // untouched.
                if (aktiv && kv.Value.Style != Resources["Primaer"])
                    kv.Value.Style = (Style)Resources["Primaer"];
                else if (!aktiv && kv.Value.ReadLocalValue(StyleProperty) != DependencyProperty.UnsetValue)
                    kv.Value.ClearValue(StyleProperty);
                kv.Value.IsEnabled = ok;
            }

            if (obsDockFeld != null)
            {
                var url = ObsDockUrl();
                // The box is written only when the URL differs, so repeated refreshes do not
                // rewrite its text each time.
                if (obsDockFeld.Text != url) obsDockFeld.Text = url;
            }
        }

        // ---------------------------------------------------------- Belohnung

        UIElement BelohnungsKarte()
        {
            var panel = new StackPanel();

            var reihe = new WrapPanel();
            // The same index i is used for Namen and Stufen, so those arrays must be at least as
            // long as Designs.
            for (int i = 0; i < Belohnung.Designs.Length; i++)
            {
                string variante = Belohnung.Designs[i];
                bool offen = Belohnung.Frei(variante);

                // Locked designs are drawn at 45% opacity. The clip rectangle matches the 202 x
                // 113.6 image size and has corners of radius 8.
                var bild = new System.Windows.Controls.Image
                {
                    Width = 202, Height = 113.6, Stretch = System.Windows.Media.Stretch.UniformToFill,
                    Clip = new RectangleGeometry(new Rect(0, 0, 202, 113.6), 8, 8),
                    Opacity = offen ? 1 : 0.45
                };
                byte[] png = VorschauBild(variante);
                // A null preview or a decoding exception leaves the tile without an image instead
                // of breaking the card.
                try
                {
                    if (png != null)
                    {
                        var b = new System.Windows.Media.Imaging.BitmapImage();
                        b.BeginInit();
                        // OnLoad reads the whole stream during EndInit, and Freeze makes the
                        // bitmap immutable. A DecodePixelWidth of 404 is twice the displayed width
                        // of 202.
                        b.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        b.DecodePixelWidth = 404;
                        b.StreamSource = new System.IO.MemoryStream(png);
                        b.EndInit();
                        b.Freeze();
                        bild.Source = b;
                    }
                }
                catch (Exception) { }

                var zelle = new StackPanel();
                zelle.Children.Add(bild);
                zelle.Children.Add(new TextBlock
                {
                    Text = T(Belohnung.Namen[i]), FontSize = 13, FontWeight = System.Windows.FontWeights.SemiBold,
                    Margin = new Thickness(2, 6, 0, 0)
                });
                int stufe = Belohnung.Stufen[i];
                // A locked tile names the referral sale that unlocks it; for example, stufe 3
                // gives "3. Verkauf aus deinen Empfehlungen".
                var unter = Leise(offen ? T("Freigeschaltet") : T("{0}. Verkauf aus deinen Empfehlungen", stufe), 11);
                unter.Margin = new Thickness(2, 1, 0, 2);
                zelle.Children.Add(unter);

                // Only an unlocked tile that equals the current variant is highlighted, so a
                // stored variant that is locked gets no frame.
                bool aktiv = offen && st.Aktuell.variante == variante;
                var rahmen = new Border
                {
                    Child = zelle, Padding = new Thickness(7), Margin = new Thickness(0, 0, 10, 10),
                    CornerRadius = new CornerRadius(12),
                    BorderBrush = aktiv ? (Brush)Resources["NeonVerlauf"] : Widgets.Glas.Weiss(28),
                    BorderThickness = new Thickness(aktiv ? 2 : 1),
                    Background = Widgets.Glas.Weiss((byte)(aktiv ? 22 : 6)),
                    Cursor = offen ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow,
                    ToolTip = offen ? T("Klick schaltet alle Overlays sofort um") : T("Exklusiv im Empfehlungsprogramm")
                };
                // Only unlocked tiles react to clicks. A click stores the variant, marks the
                // design step in einstieg as done, and rebuilds the window so that the highlights
                // move.
                if (offen)
                    rahmen.MouseLeftButtonUp += (s, e) =>
                    {
                        st.Aendern(x => { x.variante = variante; x.einstieg.design = true; });
                        NeuAufbauen();
                    };
                reihe.Children.Add(rahmen);
            }
            panel.Children.Add(reihe);

            // Input is forced to upper case and capped at 30 characters.
            var feld = new TextBox
            {
                MaxLength = 30, FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 16,
                CharacterCasing = System.Windows.Controls.CharacterCasing.Upper, VerticalAlignment = VerticalAlignment.Center
            };
            var knopf = new Button { Content = T("Einlösen"), Style = (Style)Resources["Primaer"], Margin = new Thickness(8, 0, 0, 0), MinWidth = 120 };
            var meldung = new TextBlock
            {
                FontSize = 12.5, TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0)
            };
            Action pruefen = () =>
            {
                // The second argument is true unless st.Demo is set. On success the whole window
                // is rebuilt, which replaces this card. On failure the message turns red.
                if (Belohnung.Einloesen(feld.Text, !st.Demo))
                {
                    NeuAufbauen();
                }
                else
                {
                    meldung.Text = T("Der Code stimmt nicht. Er hat 15 Zeichen im Format XXXXX-XXXXX-XXXXX.");
                    meldung.Foreground = new SolidColorBrush(Rot);
                }
            };
            knopf.Click += (s, e) => pruefen();
            feld.KeyDown += (s, a) => { if (a.Key == System.Windows.Input.Key.Return) pruefen(); };
            // Any edit clears the previous error message.
            feld.TextChanged += (s, e) => meldung.Text = "";

            var zeile = new DockPanel();
            // The button is docked right before the text box is added, so the box, as the last
            // child, fills the remaining width.
            DockPanel.SetDock(knopf, Dock.Right);
            zeile.Children.Add(knopf);
            zeile.Children.Add(feld);
            panel.Children.Add(Feld(T("Belohnungscode"), zeile));
            panel.Children.Add(meldung);

            var emp = new Button { Content = T("Empfehlungsprogramm ansehen"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
            emp.Click += (s, e) => Oeffnen(Sprache.Webseite("/empfehlen", "/en/refer"));
            panel.Children.Add(emp);
            return panel;
        }

        // ---------------------------------------------------------- Hochkant-Clips

        UIElement KarteClips()
        {
            // c supplies only the initial control values; every later change goes through
            // st.Aendern.
            var c = st.Aktuell.clips;
            var stapel = new StackPanel();
            stapel.Children.Add(Leise(T("Aus jedem gemerkten Moment wird mit einem Klick ein fertiges Hochkant-Video für TikTok, YouTube Shorts und Reels: Webcam oben, Spiel darunter, Überschrift, dein Kanalname und ein Rahmen im gewählten Design, mit Ton. Es entsteht auf deinem PC, nichts wird hochgeladen. Ein 30-Sekunden-Clip braucht etwa 30 Sekunden."), 12));
            stapel.Children.Add(new Border { Height = 8 });

            // Chip values and the current value are formatted with the invariant culture to match
            // the int.Parse in the handler. For example, chip "45" stores laengeSek = 45.
            var laenge = Feld(T("Länge"),
                Chips(new[] { "15", "30", "45", "60", "90" }, new[] { "15 s", "30 s", "45 s", "60 s", "90 s" },
                      c.laengeSek.ToString(System.Globalization.CultureInfo.InvariantCulture),
                      v => st.Aendern(e => e.clips.laengeSek = int.Parse(v, System.Globalization.CultureInfo.InvariantCulture)), true));
            var layout = Feld(T("Aufteilung"),
                Chips(new[] { "kamera", "spiel" }, new[] { T("Webcam oben, Spiel unten"), T("nur Spiel") }, c.layout,
                      v => st.Aendern(e => e.clips.layout = v), true));
            stapel.Children.Add(Zeile2(laenge, layout));

            stapel.Children.Add(Zeile2(
                Feld(T("Überschrift (leer = „Stream-Highlight“)"),
                     Eingabe(c.titel, 60, v => st.Aendern(e => e.clips.titel = v))),
                Feld(T("Abspann"), Schalter(T("Kleine Zeile „gemacht mit ValdeRel“"), c.hinweis,
                                            v => st.Aendern(e => e.clips.hinweis = v)))));

            stapel.Children.Add(Leise(T("Die Webcam schneidet ValdeRel an der Stelle aus, an der sie im Ingame-Overlay sitzt (Reiter „Design“ → Webcam). Gespeichert wird in: {0}", Clips.Ordner(c)), 11.5));

            var status = StatusZeile();
            status.Margin = new Thickness(0, 10, 0, 4);
            stapel.Children.Add(status);
            // The bar starts collapsed, and its range of 0 to 1 means progress is set as a
            // fraction.
            var balken = new ProgressBar { Height = 6, Minimum = 0, Maximum = 1, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 8) };
            stapel.Children.Add(balken);

            var ordnerKnopf = new Button { Content = T("Ordner öffnen") };
            ordnerKnopf.Click += (s, e) =>
            {
                // The folder is read again from the current settings at click time, and it is
                // created first so that opening does not fail when the folder does not exist.
                var o = Clips.Ordner(st.Aktuell.clips);
                Directory.CreateDirectory(o);
                Oeffnen(o);
            };
            var abbrechenKnopf = new Button { Content = T("Abbrechen"), Visibility = Visibility.Collapsed };
            // clipAbbruch is copied to a local first, so a field set to null between the check and
            // the call cannot be dereferenced.
            abbrechenKnopf.Click += (s, e) => { var a = clipAbbruch; if (a != null) a.Cancel(); };
            var knopf = new Button { Content = T("Alle Momente dieses Streams"), Style = (Style)Resources["Primaer"] };
            stapel.Children.Add(Knoepfe(knopf, abbrechenKnopf, ordnerKnopf));

            var liste = new StackPanel();
            stapel.Children.Add(liste);

            // ClipBauer builds the clips through Clips.Erstellen and lists the moments with
            // replay; Pruefen redraws the list only when moments or replays change.
            var bauer = new ClipBauer { status = status, balken = balken, abbrechen = abbrechenKnopf, alle = knopf, liste = liste, fenster = this };
            knopf.Click += bauer.AlleBauen;
            laufendeAnzeigen.Add(bauer.Pruefen);

            // If no Edge path is found, the status line shows a yellow warning as soon as the card
            // is built.
            if (Grafiken.EdgePfad() == null)
                Zeile(status, Gelb, T("Microsoft Edge wurde nicht gefunden."));

            return Karte(T("Hochkant-Clips"),
                         T("fertige Videos für TikTok, Shorts und Reels"), stapel, false);
        }
    }
}

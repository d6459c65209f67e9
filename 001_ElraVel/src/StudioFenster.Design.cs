/*
 * Builds the "Design" settings page of the studio window as a vertical stack of cards: name and
 * texts, design tiles, theme, format, colours, social links, webcam, chat and alerts, and alert
 * media. Every editor takes its starting value from st.Aktuell and writes changes back only
 * through st.Aendern with a lambda that mutates the settings object. Colours use two slots: farben
 * holds the active custom colours, where null means the theme's colours apply, and eigeneFarben
 * keeps a remembered copy. EigeneFarben creates farben on demand from that copy. The colour card
 * and the social list rebuild their own content through self-referencing callbacks, so they show
 * fresh state after logo import or removals.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Windows.Globalization;
using DiagnosticsProcess = System.Diagnostics.Process;
using Path = System.IO.Path;
using Widgets;

namespace ElraVel
{
    public partial class StudioFenster : Window
    {
        // --------------------------------------------------------- Design --

        private UIElement SeiteDesign()
        {
            // e supplies only the initial control values; every later change goes through
            // st.Aendern rather than writing to e.
            var e = st.Aktuell;
            var seite = Stapel();

            // -- Name und Texte
            var namen = new StackPanel();
            namen.Children.Add(Zeile2(
                Feld(T("Dein Name"), Eingabe(e.name, 40, v => st.Aendern(x => x.name = v))),
                Feld(T("Untertitel"), Eingabe(e.untertitel, 80, v => st.Aendern(x => x.untertitel = v)))));
            namen.Children.Add(Feld(T("Laufband-Text (Ticker)"), Eingabe(e.texte.ticker, 300, v => st.Aendern(x => x.texte.ticker = v))));
            seite.Children.Add(Karte(T("Name & Texte"), null, namen, false));

            // -- Design und Thema
            seite.Children.Add(Karte(T("Design"), T("Design-Paket für alle Overlays · Klick wirkt sofort"), VariantenKacheln(e.variante), false));

            seite.Children.Add(KarteSpielwelt());
            seite.Children.Add(Karte(T("Deine Belohnungen"), T("Exklusive Designs aus dem Empfehlungsprogramm · nur per Code"), BelohnungsKarte(), false));

            // themen and themenNamen are parallel arrays, so the stored value at index i is shown
            // with the label at the same index; keep both in the same order and length.
            string[] themen = { "neon", "aurora", "gold", "cyber", "minimal" };
            string[] themenNamen = { "Neon", "Aurora", "Gold", "Cyber", "Minimal" };
            seite.Children.Add(Karte(T("Thema"), T("Farbstimmung innerhalb des Designs"), Chips(themen, themenNamen, e.thema, v => st.Aendern(x => x.thema = v), false), false));

            // The stored format value is "quer" or "hoch"; only the visible labels pass through T.
            seite.Children.Add(Karte(T("Format"), T("Querformat 1920 × 1080 (Twitch, YouTube, Kick) oder Hochformat 1080 × 1920 (TikTok LIVE, YouTube Shorts) · im Hochformat liegt die Webcam fest oben"),
                Chips(new[] { "quer", "hoch" }, new[] { T("Querformat 16:9"), T("Hochformat 9:16") }, e.format, v => st.Aendern(x => x.format = v), false), false));

            // -- Farben
            if (!Lizenz.EigeneFarbenFrei)
            {
                // Without the colour licence this card shows only a lock notice, so no colour
                // editor is built and farben is not touched from this page.
                seite.Children.Add(Karte(T("Farben"), null, PremiumSperre(T("Mit Pro färbst du jedes Design in deinen Markenfarben. In Basic tragen die Overlays die Farben des gewählten Themas.")), true));
            }
            else
            {
                seite.Children.Add(Karte(T("Farben"), T("aus deinem Logo übernehmen, Farbfeld anklicken oder Hex-Wert eintippen"), FarbenFeld(e), false));
            }

            // -- Social-Links
            seite.Children.Add(Karte(T("Social-Links"), T("erscheinen im Laufband und auf den Szenen"), SocialListe(), false));

            // -- Kamera
            seite.Children.Add(Karte(T("Webcam-Rahmen"), T("Position in Pixeln auf 1920 × 1080"), Kamera(), false));

            // -- Chat und Alerts
            var ca = new StackPanel();
            ca.Children.Add(Feld(T("Chat-Seite"), Chips(new[] { "links", "rechts" }, new[] { T("links"), T("rechts") },
                e.chat.position, v => st.Aendern(x => x.chat.position = v), false)));
            ca.Children.Add(Zeile3(
                Feld(T("Höchstens Nachrichten"), NeuesZahlfeld(e.chat.max, 1, 50, 1, v => st.Aendern(x => x.chat.max = v))),
                Feld(T("Ausblenden nach (Sek., 0 = nie)"), NeuesZahlfeld(e.chat.ausblendenNachSek, 0, 3600, 10, v => st.Aendern(x => x.chat.ausblendenNachSek = v))),
                Feld(T("Alert-Dauer (Sek.)"), NeuesZahlfeld(e.alerts.dauerSek, 2, 60, 1, v => st.Aendern(x => x.alerts.dauerSek = v)))));
            // Centred vertically so the switch lines up with the number field beside it in the
            // same row.
            var ton = Schalter(T("Ton bei Alerts"), e.alerts.ton, v => st.Aendern(x => x.alerts.ton = v));
            ton.VerticalAlignment = VerticalAlignment.Center;
            ca.Children.Add(Zeile2(
                Feld(T("Ton"), ton),
                Feld(T("Lautstärke (%)"), NeuesZahlfeld((int)Math.Round(e.alerts.lautstaerke * 100), 0, 100, 10, v => st.Aendern(x => x.alerts.lautstaerke = v / 100.0)))));
            seite.Children.Add(Karte(T("Chat & Alerts"), null, ca, false));

            // -- Medien
            seite.Children.Add(KarteAlertMedien());

            // The page is built fresh on each call, so its controls reflect st.Aktuell at that
            // moment.
            return seite;
        }

        private FrameworkElement FarbenFeld(Einstellungen e)
        {
            // Neues Logo, neue Farben: der Inhalt wird mit einer Meldung neu aufgebaut,
            // die sagt, was aus dem Logo übernommen wurde.
            var huelle = new ContentControl();
            // aufbauen starts as null so the lambda can refer to itself and hand itself to
            // FarbenFeldInhalt as neu; the logo button then swaps the whole card for a new one
            // carrying a result message.
            Action<string> aufbauen = null;
            // Each rebuild reads st.Aktuell again, so the rows show the colours just stored from
            // the logo rather than the values from the first build.
            aufbauen = meldung => huelle.Content = FarbenFeldInhalt(st.Aktuell, meldung, aufbauen);
            aufbauen(null);
            return huelle;
        }

        /// <summary>
        /// Builds the colour card: a logo-import button, an optional message from the last import,
        /// a switch for custom colours, and three colour rows whose visibility follows that switch.
        /// </summary>
        private FrameworkElement FarbenFeldInhalt(Einstellungen e, string meldung, Action<string> neu)
        {
            var stapel = new StackPanel();
            var holen = new Button { Content = T("Farben aus deinem Logo"), Style = (Style)Resources["Primaer"],
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 12) };
            holen.ToolTip = T("Logo auswählen (PNG, JPG, BMP oder GIF): GlowCast übernimmt die drei prägendsten Farben als Haupt-, Zweit- und Akzentfarbe");
            holen.Click += (_, __) =>
            {
                var d = new OpenFileDialog
                {
                    Filter = T("Bilder") + " (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif",
                    Title = T("Dein Logo auswählen")
                };
                // A cancelled dialog leaves settings and card unchanged.
                if (d.ShowDialog(this) != true) return;
                LogoFarben.Ergebnis g;
                // If the image cannot be read, the card is rebuilt with an error message and no
                // colour is written.
                try { g = LogoFarben.Aus(d.FileName); }
                catch (Exception) { neu(T("Dieses Bild konnte GlowCast nicht öffnen. Versuch es mit einer PNG- oder JPG-Datei.")); return; }
                st.Aendern(x =>
                {
                    // EigeneFarben makes sure farben exists, so importing from a logo also
                    // switches custom colours on.
                    var p2 = EigeneFarben(x);
                    p2.primaer = g.Primaer;
                    p2.sekundaer = g.Sekundaer;
                    p2.akzent = g.Akzent;
                });
                // AusLogo is the number of the three colours taken from the logo: 3 or more gives
                // the "all three" text, 2 and 1 their own texts, and anything lower the greyscale
                // text. For example, AusLogo 2 yields the "two colours" message.
                neu(g.AusLogo >= 3 ? T("Fertig: Alle drei Farben stammen aus deinem Logo. Deine Overlays tragen sie ab sofort.")
                    : g.AusLogo == 2 ? T("Fertig: Zwei Farben stammen aus deinem Logo, die dritte haben wir passend ergänzt.")
                    : g.AusLogo == 1 ? T("Fertig: Die Hauptfarbe stammt aus deinem Logo, die anderen beiden haben wir passend ergänzt.")
                    : T("Dein Logo hat kaum Farbe (Schwarz, Weiß oder Grau). Wir haben leuchtende Farben gewählt, die dazu passen."));
            };
            stapel.Children.Add(holen);
            // Only a rebuild that received a message shows this line; the first build passes null.
            if (!string.IsNullOrEmpty(meldung))
            {
                var info = Leise(meldung, 12);
                info.Margin = new Thickness(0, 0, 0, 8);
                stapel.Children.Add(info);
            }

            var zeilen = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
            // With custom colours off, the rows show the remembered eigeneFarben values, so
            // switching back on displays what will be restored.
            var p = e.farben ?? e.eigeneFarben;
            // Each row writes through EigeneFarben, which first recreates farben from eigeneFarben
            // when it is null.
            zeilen.Children.Add(FarbZeile(T("Hauptfarbe"), p.primaer, v => st.Aendern(x => EigeneFarben(x).primaer = v)));
            zeilen.Children.Add(FarbZeile(T("Zweitfarbe"), p.sekundaer, v => st.Aendern(x => EigeneFarben(x).sekundaer = v)));
            zeilen.Children.Add(FarbZeile(T("Akzent"), p.akzent, v => st.Aendern(x => EigeneFarben(x).akzent = v)));
            var hinweis = Leise(T("Aus: Die Overlays nutzen die Farben des gewählten Themas."), 12);
            // Rows and hint are shown in opposite states: rows when farben is set, the theme hint
            // when it is null.
            zeilen.Visibility = e.farben != null ? Visibility.Visible : Visibility.Collapsed;
            hinweis.Visibility = e.farben != null ? Visibility.Collapsed : Visibility.Visible;
            // Switching on copies eigeneFarben into a new farben. Switching off first saves farben
            // into eigeneFarben, then clears farben so the overlays fall back to theme colours.
            // Visibility is then updated in place without rebuilding the card.
            stapel.Children.Add(Schalter(T("Eigene Farben"), e.farben != null, v =>
            {
                st.Aendern(x =>
                {
                    if (v) EigeneFarben(x);
                    else { if (x.farben != null) x.eigeneFarben = x.farben; x.farben = null; }
                });
                zeilen.Visibility = v ? Visibility.Visible : Visibility.Collapsed;
                hinweis.Visibility = v ? Visibility.Collapsed : Visibility.Visible;
            }));
            stapel.Children.Add(hinweis);
            stapel.Children.Add(zeilen);
            return stapel;
        }

        /// <summary>
        /// Builds one clickable tile per entry in Einstellungen.Varianten; VariantenNamen and
        /// VariantenText are read at the same index, so all three must stay aligned. markieren
        /// restyles every tile and highlights the one whose Tag equals the given variant.
        /// </summary>
        private FrameworkElement VariantenKacheln(string aktuell)
        {
            var reihe = new WrapPanel();
            var kacheln = new List<Border>();
            Action<string> markieren = sel =>
            {
                foreach (var k in kacheln)
                {
                    bool a = (string)k.Tag == sel;
                    k.BorderBrush = a ? (Brush)Resources["NeonVerlauf"] : Glas.Weiss(28);
                    k.BorderThickness = new Thickness(a ? 2 : 1);
                    k.Background = a ? Glas.Weiss(22) : Glas.Weiss(6);
                    // The selected tile gets a 2-pixel gradient border, a brighter background and
                    // a glow; all others get a thin border and no effect.
                    k.Effect = a ? new System.Windows.Media.Effects.DropShadowEffect { Color = NeonA, BlurRadius = 16, ShadowDepth = 0, Opacity = .7 } : null;
                }
            };
            for (int i = 0; i < Einstellungen.Varianten.Length; i++)
            {
                string v = Einstellungen.Varianten[i];
                // 202 × 113.6 is a 16:9 box (202 / 16 × 9 ≈ 113.6), clipped to rounded corners.
                var bild = new System.Windows.Controls.Image
                {
                    Width = 202.0,
                    Height = 113.6,
                    Stretch = System.Windows.Media.Stretch.UniformToFill,
                    Clip = new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, 0, 202.0, 113.6), 8, 8)
                };
                var png = VorschauBild(v);
                // Without preview bytes, or when decoding throws, the image stays empty and the
                // grey rounded background beneath it remains visible.
                if (png != null)
                    try
                    {
                        var src = new BitmapImage();
                        src.BeginInit();
                        // OnLoad reads the whole stream during EndInit, and DecodePixelWidth
                        // decodes at twice the 202-pixel display width; Freeze makes the bitmap
                        // immutable.
                        src.CacheOption = BitmapCacheOption.OnLoad;
                        src.DecodePixelWidth = 404;
                        src.StreamSource = new MemoryStream(png);
                        src.EndInit();
                        src.Freeze();
                        bild.Source = src;
                    }
                    catch { }

                var rahmen = new Grid { Width = 202, Height = 113.6 };
                rahmen.Children.Add(new Border { CornerRadius = new CornerRadius(8), Background = Glas.Weiss(16) });
                rahmen.Children.Add(bild);
                bool frei = Lizenz.VarianteFrei(v);
                // The current drop and its end date are looked up again for each tile, using
                // DateTime.Now.
                var drop = Lizenz.AktuellerDrop(DateTime.Now, out var dropEnde);
                // Drop and monthly badges apply only without Premium. A tile that is both drop and
                // variant of the month counts as a drop, because monatsFrei requires !saisonDrop.
                bool saisonDrop = !Lizenz.Premium && drop != null && v == drop.Variante;
                bool monatsFrei = !Lizenz.Premium && !saisonDrop && v == Lizenz.VarianteDesMonats();
                // A badge appears on locked tiles and on promoted ones even when they are free.
                // Priority is drop badge, then monthly badge, then premium badge.
                if (!frei || monatsFrei || saisonDrop)
                {
                    var marke = saisonDrop ? DropMarke() : monatsFrei ? MonatsMarke() : PremiumMarke();
                    marke.HorizontalAlignment = HorizontalAlignment.Right;
                    marke.VerticalAlignment = VerticalAlignment.Top;
                    marke.Margin = new Thickness(0, 6, 6, 0);
                    rahmen.Children.Add(marke);
                }

                var b = new StackPanel();
                b.Children.Add(rahmen);
                b.Children.Add(new TextBlock { Text = T(VariantenNamen[i]), FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(2, 8, 0, 0) });
                var sub = Leise(T(VariantenText[i]), 11);
                sub.Margin = new Thickness(2, 1, 0, 2);
                b.Children.Add(sub);

                var kachel = new Border
                {
                    Child = b,
                    Tag = v,
                    Padding = new Thickness(7),
                    Margin = new Thickness(0, 0, 10, 10),
                    CornerRadius = new CornerRadius(12),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = T(VariantenNamen[i]) + " – " + (saisonDrop ? T("Saison-Drop: bis {0} für alle gratis, danach wieder Teil von Pro (in Basic ohne Animationen)", Datum(dropEnde))
                        : monatsFrei ? T("Pro-Design des Monats, in Basic diesen Monat frei (ohne Animationen)") : frei ? T("Klick schaltet alle Overlays sofort um") : T("Teil von Pro, Klick führt zum Reiter „Lizenz“"))
                };
                // Access is checked again at click time: a locked variant opens the "lizenz" page
                // and changes nothing. Otherwise the variant is stored, einstieg.design is set to
                // true, and the highlight moves.
                kachel.MouseLeftButtonUp += (_, __) =>
                {
                    if (!Lizenz.VarianteFrei(v)) { Zeige("lizenz"); return; }
                    st.Aendern(x => { x.variante = v; x.einstieg.design = true; });
                    markieren(v);
                };
                kacheln.Add(kachel);
                reihe.Children.Add(kachel);
            }
            // If the stored variant is not free under the current licence, the first basic variant
            // is highlighted instead; the stored setting itself is left as is.
            markieren(Lizenz.VarianteFrei(aktuell) ? aktuell : Lizenz.BasicVarianten[0]);
            return reihe;
        }

        // ---------------------------------------------------------------
        // Farben
        // ---------------------------------------------------------------

        private static Farben EigeneFarben(Einstellungen x)
        {
            // On first use, farben is created as a new object holding the three values of
            // eigeneFarben, or of a default Farben when none is remembered. Later edits to farben
            // therefore do not change eigeneFarben. An existing farben is returned unchanged.
            if (x.farben == null)
            {
                var kopie = x.eigeneFarben ?? new Farben();
                x.farben = new Farben { primaer = kopie.primaer, sekundaer = kopie.sekundaer, akzent = kopie.akzent };
            }
            return x.farben;
        }

        /// <summary>
        /// Builds one colour row with four columns: a 100-pixel label, a clickable swatch, a
        /// 110-pixel hex box and quick-pick dots filling the rest. setzen receives every accepted
        /// colour.
        /// </summary>
        private FrameworkElement FarbZeile(string name, string wert, Action<string> setzen)
        {
            var zeile = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
            zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            zeile.ColumnDefinitions.Add(new ColumnDefinition());
            zeile.Children.Add(new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center, FontSize = 13 });

            var feld = new Border
            {
                Width = 44, Height = 32, CornerRadius = new CornerRadius(9),
                BorderBrush = Glas.Weiss(96), BorderThickness = new Thickness(1.5),
                Cursor = System.Windows.Input.Cursors.Hand, ToolTip = T("Farbe auswählen"), Margin = new Thickness(0, 0, 8, 0)
            };
            var hex = new TextBox { Text = wert, MaxLength = 7, FontFamily = new System.Windows.Media.FontFamily("Consolas"), VerticalAlignment = VerticalAlignment.Center };

            // Only paints the swatch and its glow; input that Json.Farbe rejects (null) leaves the
            // swatch as it was.
            Action<string> anzeigen = h =>
            {
                var f = Json.Farbe(h);
                if (f == null) return;
                feld.Background = new SolidColorBrush(Glas.Hex(f));
                feld.Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Glas.Hex(f), BlurRadius = 14, ShadowDepth = 0, Opacity = .7 };
            };
            anzeigen(wert);

            // intern is true while uebernehmen writes hex.Text itself, so the TextChanged handler
            // skips that change instead of storing the same colour a second time.
            bool intern = false;
            Action<string> uebernehmen = h =>
            {
                var f = Json.Farbe(h);
                if (f == null) return;
                anzeigen(f);
                setzen(f);
                // The value passed to setzen is the one Json.Farbe returned, and the box is
                // updated only if its text differs from that value.
                if (hex.Text != f) { intern = true; hex.Text = f; intern = false; }
            };

            hex.TextChanged += (_, __) =>
            {
                if (intern) return;
                var f = Json.Farbe(hex.Text);
                // Non-empty text that does not parse gets a red border; an empty box keeps the
                // normal border.
                hex.BorderBrush = (f == null && hex.Text.Length > 0) ? (Brush)new SolidColorBrush(Rot) : (Brush)Resources["FeldRand"];
                // The colour is stored only when the trimmed text has at least 7 characters:
                // partial input such as "#FF3C" changes nothing, while "#FF3CAC" is applied and
                // saved.
                if (f != null && hex.Text.Trim().Length >= 7) { anzeigen(f); setzen(f); }
            };

            feld.MouseLeftButtonUp += (_, __) =>
            {
                using (var d = new System.Windows.Forms.ColorDialog { FullOpen = true, AnyColor = true })
                {
                    // The picker opens on the colour currently typed in the box, or on #7C5CFF if
                    // that text does not parse.
                    var c = Glas.Hex(Json.Farbe(hex.Text) ?? "#7C5CFF");
                    d.Color = System.Drawing.Color.FromArgb(c.R, c.G, c.B);
                    // The chosen colour is turned into "#RRGGBB" with two uppercase hex digits per
                    // channel and sent through uebernehmen, which updates swatch, setting and box
                    // together.
                    if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        uebernehmen("#" + d.Color.R.ToString("X2") + d.Color.G.ToString("X2") + d.Color.B.ToString("X2"));
                }
            };

            Grid.SetColumn(feld, 1); zeile.Children.Add(feld);
            Grid.SetColumn(hex, 2); zeile.Children.Add(hex);

            // Schnellauswahl
            var schnell = new WrapPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            foreach (var c in new[] { "#7C5CFF", "#00E5FF", "#FF3CAC", "#FFD23F", "#3DDC84", "#FF6B35", "#F2F4FF", "#9146FF", "#53FC18" })
            {
                var fv = c;
                var knopf = new Border
                {
                    Width = 22, Height = 22, CornerRadius = new CornerRadius(11), Margin = new Thickness(0, 0, 6, 0),
                    Background = new SolidColorBrush(Glas.Hex(c)),
                    BorderBrush = Glas.Weiss(80), BorderThickness = new Thickness(1),
                    Cursor = System.Windows.Input.Cursors.Hand, ToolTip = c
                };
                // Quick picks take the same path as the colour dialog, so swatch, stored value and
                // hex text stay in step.
                knopf.MouseLeftButtonUp += (_, __) => uebernehmen(fv);
                schnell.Children.Add(knopf);
            }
            Grid.SetColumn(schnell, 3); zeile.Children.Add(schnell);

            return zeile;
        }

        private FrameworkElement SocialListe()
        {
            var stapel = new StackPanel();
            var zeilen = new StackPanel();
            Action neuAufbauen = null;
            // Rebuilds every row from st.Aktuell.socials. Each row captures its index in nr, and
            // every setter checks nr < Count against the list being changed, since the list can
            // shrink after the row was built.
            neuAufbauen = () =>
            {
                zeilen.Children.Clear();
                var ls = st.Aktuell.socials;
                for (int i = 0; i < ls.Count; i++)
                {
                    int nr = i;
                    var reihe = new Grid { Margin = new Thickness(0, 0, 0, 8) };
                    reihe.ColumnDefinitions.Add(new ColumnDefinition());
                    reihe.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
                    reihe.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    var plattform = Chips(SocialPlattformen, SocialNamen, ls[i].plattform, v => st.Aendern(x => { if (nr < x.socials.Count) x.socials[nr].plattform = v; }), true);
                    reihe.Children.Add(plattform);

                    var name = Eingabe(ls[i].name, 60, v => st.Aendern(x => { if (nr < x.socials.Count) x.socials[nr].name = v; }));
                    name.VerticalAlignment = VerticalAlignment.Top;
                    name.ToolTip = T("Name auf der Plattform, z. B. streamername");
                    Grid.SetColumn(name, 1);
                    reihe.Children.Add(name);

                    var knopf = new Button { Content = "\uE74D", FontFamily = new FontFamily("Segoe MDL2 Assets"), Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top, ToolTip = T("Entfernen") };
                    // Removal rebuilds the rows so that each row's nr again matches its entry;
                    // without this, rows after the removed one would edit their neighbour's entry.
                    knopf.Click += (_, __) => { st.Aendern(x => { if (nr < x.socials.Count) x.socials.RemoveAt(nr); }); neuAufbauen(); };
                    Grid.SetColumn(knopf, 2);
                    reihe.Children.Add(knopf);

                    zeilen.Children.Add(reihe);
                }
                // An empty list shows a hint in place of rows.
                if (ls.Count == 0) zeilen.Children.Add(Leise(T("Noch keine Links. Mit „+ Link hinzufügen“ anlegen."), 12));
            };
            neuAufbauen();
            stapel.Children.Add(zeilen);

            var plus = new Button { Content = T("+ Link hinzufügen"), HorizontalAlignment = HorizontalAlignment.Left };
            plus.Click += (_, __) =>
            {
                // At most 8 links: further clicks do nothing. A new entry starts as Twitch with an
                // empty name, and the rows are rebuilt so it appears with its own index.
                if (st.Aktuell.socials.Count < 8)
                {
                    st.Aendern(x => x.socials.Add(new Social { plattform = "twitch", name = "" }));
                    neuAufbauen();
                }
            };
            stapel.Children.Add(plus);
            return stapel;
        }
    }
}

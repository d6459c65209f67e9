/*
 * Builds the dark neon look of the setup windows in code, with no XAML: a shared colour palette,
 * brush helpers, and factories for buttons, a close button, a toggle switch, text lines, the logo,
 * a progress bar and a glass frame. Each control factory builds a ControlTemplate from
 * FrameworkElementFactory trees, with Triggers that change named template parts on hover, press,
 * disabled or checked state. Fenster prepares a borderless transparent window so that Rahmen can
 * draw its own rounded edge and shadow, and Ziehen lets the user drag that window. Snapshot
 * renders a window off-screen, waits a moment, then saves its content to a file and closes it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace OverlaySetup
{
    public static class Stil
    {
        /// <summary>
        /// Palette shared by every factory below: NeonA and NeonB are the two ends of the main
        /// gradient, Cyan is used for hover borders and glows, Gruen is a green, and Rot is the
        /// base of the danger style.
        /// </summary>
        public static readonly Color NeonA = Color.FromRgb(0x7C, 0x5C, 0xFF);
        public static readonly Color NeonB = Color.FromRgb(0x00, 0xC2, 0xFF);
        public static readonly Color Cyan = Color.FromRgb(0x00, 0xE5, 0xFF);
        public static readonly Color Gruen = Color.FromRgb(0x3D, 0xDC, 0x84);
        public static readonly Color Rot = Color.FromRgb(0xFF, 0x4D, 0x6A);
        /// <summary>
        /// These two brushes are single static instances that every element using them shares,
        /// while Neon, Weiss and Farbe build a new brush on each call.
        /// </summary>
        public static readonly Brush Text = new SolidColorBrush(Color.FromRgb(0xF2, 0xF4, 0xFF));
        public static readonly Brush Leise = new SolidColorBrush(Color.FromRgb(0x9A, 0xA0, 0xBD));

        /// <summary>
        /// Picks the button look in Knopf: Haupt is the glowing gradient, Gefahr the red variant,
        /// and Neben the faint translucent style.
        /// </summary>
        public enum Art { Haupt, Neben, Gefahr }

        /// <summary>
        /// The byte is the alpha from 0 to 255, so Weiss(20) is roughly 8 % white and Weiss(85)
        /// roughly a third, which gives translucent fills over the dark background.
        /// </summary>
        public static SolidColorBrush Weiss(byte a)
        { return new SolidColorBrush(Color.FromArgb(a, 0xFF, 0xFF, 0xFF)); }

        /// <summary>
        /// Keeps the RGB of c and replaces only its alpha, so Farbe(Rot, 34) gives a faint red tint
        /// and Farbe(Rot, 112) a stronger one.
        /// </summary>
        public static SolidColorBrush Farbe(Color c, byte a)
        { return new SolidColorBrush(Color.FromArgb(a, c.R, c.G, c.B)); }

        /// <summary>
        /// A diagonal gradient from NeonA at the top left to NeonB at the bottom right, returned as
        /// a fresh brush each time.
        /// </summary>
        public static LinearGradientBrush Neon()
        {
            var g = new LinearGradientBrush { StartPoint = new Point(0.0, 0.0), EndPoint = new Point(1.0, 1.0) };
            g.GradientStops.Add(new GradientStop(NeonA, 0.0));
            g.GradientStops.Add(new GradientStop(NeonB, 1.0));
            return g;
        }

        public static Button Knopf(string text, Art art, double groesse, Thickness polster)
        {
            // The name "B" is what the trigger setters below use as TargetName to reach this
            // border inside the template.
            var kasten = new FrameworkElementFactory(typeof(Border), "B");
            // The larger 13 radius applies only to a main button above size 15; with the default
            // size 13 every button gets 10.
            kasten.SetValue(Border.CornerRadiusProperty, new CornerRadius(art == Art.Haupt && groesse > 15 ? 13 : 10));
            kasten.SetValue(Border.PaddingProperty, polster);
            kasten.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            // Exactly one branch sets background, border and text brushes; Neben is the fallback
            // for any value other than Haupt or Gefahr.
            Brush grund, rahmen, schrift;
            if (art == Art.Haupt)
            {
                grund = Neon();
                rahmen = Weiss(85);
                schrift = Brushes.White;
            }
            else if (art == Art.Gefahr)
            {
                grund = Farbe(Rot, 34);
                rahmen = Farbe(Rot, 112);
                schrift = new SolidColorBrush(Color.FromRgb(0xFF, 0xB0, 0xBC));
            }
            else
            {
                grund = Weiss(20);
                rahmen = Weiss(42);
                schrift = Text;
            }
            kasten.SetValue(Border.BackgroundProperty, grund);
            kasten.SetValue(Border.BorderBrushProperty, rahmen);
            // The text settings are placed on the Border and inherit down to the ContentPresenter,
            // which is how the string content picks up colour, size and weight.
            kasten.SetValue(TextElement.ForegroundProperty, schrift);
            kasten.SetValue(TextElement.FontSizeProperty, groesse);
            kasten.SetValue(TextElement.FontWeightProperty, FontWeights.SemiBold);
            // Only the main style gets the glow, and it scales with the size: 26 blur above size
            // 15, otherwise 14.
            if (art == Art.Haupt)
                kasten.SetValue(UIElement.EffectProperty, new DropShadowEffect
                    { Color = NeonA, BlurRadius = groesse > 15 ? 26 : 14, ShadowDepth = 0, Opacity = 0.75 });
            var inhalt = new FrameworkElementFactory(typeof(ContentPresenter));
            inhalt.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            inhalt.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            kasten.AppendChild(inhalt);
            var vorlage = new ControlTemplate(typeof(Button)) { VisualTree = kasten };
            var schweben = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            // Hovering changes only the border colour, red for the danger style and cyan for the
            // rest.
            schweben.Setters.Add(new Setter(Border.BorderBrushProperty, art == Art.Gefahr ? Farbe(Rot, 192) : Farbe(Cyan, 170), "B"));
            var gedrueckt = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
            gedrueckt.Setters.Add(new Setter(UIElement.OpacityProperty, 0.78, "B"));
            // Pressed and disabled both set Opacity on "B"; because the disabled trigger is added
            // last it wins when both apply, leaving 0.4.
            var aus = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            aus.Setters.Add(new Setter(UIElement.OpacityProperty, 0.4, "B"));
            vorlage.Triggers.Add(schweben);
            vorlage.Triggers.Add(gedrueckt);
            vorlage.Triggers.Add(aus);
            // FocusVisualStyle is cleared so that keyboard focus draws no dashed rectangle over
            // the custom template.
            return new Button
            {
                Content = text, Template = vorlage, Cursor = Cursors.Hand,
                FocusVisualStyle = null
            };
        }

        /// <summary>
        /// Shorthand for the usual button: size 13, which means radius 10 and, for Haupt, a 14 blur
        /// glow, with 16/8/16/9 padding.
        /// </summary>
        public static Button Knopf(string text, Art art)
        { return Knopf(text, art, 13, new Thickness(16, 8, 16, 9)); }

        /// <summary>
        /// A 34 by 30 close button whose template reacts only to hover, shifting from a transparent
        /// to a faint white background with white text.
        /// </summary>
        public static Button Schliessen()
        {
            var kasten = new FrameworkElementFactory(typeof(Border), "B");
            kasten.SetValue(FrameworkElement.WidthProperty, 34d);
            kasten.SetValue(FrameworkElement.HeightProperty, 30d);
            kasten.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            kasten.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            kasten.SetValue(TextElement.ForegroundProperty, Leise);
            // The content character is drawn with this icon font, so the font must stay on the
            // border for the glyph to show.
            kasten.SetValue(TextElement.FontFamilyProperty, new FontFamily("Segoe MDL2 Assets"));
            kasten.SetValue(TextElement.FontSizeProperty, 11d);
            var inhalt = new FrameworkElementFactory(typeof(ContentPresenter));
            inhalt.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            inhalt.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            kasten.AppendChild(inhalt);
            var vorlage = new ControlTemplate(typeof(Button)) { VisualTree = kasten };
            var aktiv = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            aktiv.Setters.Add(new Setter(Border.BackgroundProperty, Weiss(34), "B"));
            aktiv.Setters.Add(new Setter(TextElement.ForegroundProperty, Brushes.White, "B"));
            vorlage.Triggers.Add(aktiv);
            // Aligned to the top right so it sits in the corner of whatever panel it is placed in.
            return new Button
            {
                Content = "\uE8BB", Template = vorlage, Cursor = Cursors.Hand,
                ToolTip = Sprache.T("Schließen"),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                FocusVisualStyle = null
            };
        }

        /// <summary>
        /// Builds a CheckBox that looks like a slide switch: a 38 by 21 track with a 15 px knob,
        /// followed by the label text and an optional second line.
        /// </summary>
        public static CheckBox Schalter(string text, string unter)
        {
            // Track and knob are named "Spur" and "Knopf" so that the checked trigger can restyle
            // them.
            var spur = new FrameworkElementFactory(typeof(Border), "Spur");
            spur.SetValue(FrameworkElement.WidthProperty, 38d);
            spur.SetValue(FrameworkElement.HeightProperty, 21d);
            spur.SetValue(Border.CornerRadiusProperty, new CornerRadius(10.5));
            spur.SetValue(Border.BackgroundProperty, Weiss(30));
            spur.SetValue(Border.BorderBrushProperty, Weiss(48));
            spur.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            spur.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top);
            spur.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 1, 0, 0));
            // Unchecked, the knob sits at the left edge with a 2 px gap; the trigger below mirrors
            // this to the right side.
            var knopf = new FrameworkElementFactory(typeof(Border), "Knopf");
            knopf.SetValue(FrameworkElement.WidthProperty, 15d);
            knopf.SetValue(FrameworkElement.HeightProperty, 15d);
            knopf.SetValue(Border.CornerRadiusProperty, new CornerRadius(7.5));
            knopf.SetValue(Border.BackgroundProperty, Brushes.White);
            knopf.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            knopf.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 0, 0, 0));
            spur.AppendChild(knopf);
            var inhalt = new FrameworkElementFactory(typeof(ContentPresenter));
            inhalt.SetValue(FrameworkElement.MarginProperty, new Thickness(11, 0, 0, 0));
            inhalt.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top);
            var zeile = new FrameworkElementFactory(typeof(StackPanel));
            zeile.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            zeile.SetValue(Panel.BackgroundProperty, Brushes.Transparent); // der ganze Streifen schaltet wie der Kasten
            zeile.AppendChild(spur);
            zeile.AppendChild(inhalt);
            var vorlage = new ControlTemplate(typeof(CheckBox)) { VisualTree = zeile };
            // When checked the track takes the neon gradient and a brighter border, and the knob
            // moves to the right with a 2 px right margin; unchecked falls back to the values set
            // on the factories.
            var an = new Trigger { Property = System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, Value = true };
            an.Setters.Add(new Setter(Border.BackgroundProperty, Neon(), "Spur"));
            an.Setters.Add(new Setter(Border.BorderBrushProperty, Weiss(80), "Spur"));
            an.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right, "Knopf"));
            an.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 2, 0), "Knopf"));
            vorlage.Triggers.Add(an);
            // The label is built as a real StackPanel and passed in as Content, so the template's
            // ContentPresenter shows it next to the track.
            var beschriftung = new StackPanel();
            beschriftung.Children.Add(new TextBlock { Text = text, FontSize = 13.5, Foreground = Text });
            // With unter null only the main line appears; otherwise a smaller wrapping line is
            // added, capped at 290 px wide.
            if (unter != null)
                beschriftung.Children.Add(new TextBlock
                {
                    Text = unter, FontSize = 11.5, Foreground = Leise, TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 290, Margin = new Thickness(0, 1, 0, 0)
                });
            return new CheckBox
            {
                Template = vorlage, Cursor = Cursors.Hand, Content = beschriftung,
                FocusVisualStyle = null
            };
        }

        /// <summary>
        /// Plain wrapping text line with the given size and brush.
        /// </summary>
        public static TextBlock Zeile(string text, double groesse, Brush farbe)
        {
            return new TextBlock { Text = text, FontSize = groesse, Foreground = farbe, TextWrapping = TextWrapping.Wrap };
        }

        /// <summary>
        /// Takes the element from ElraVel.Produkt.Logo and adds a NeonA glow around it.
        /// </summary>
        public static FrameworkElement Logo(double groesse)
        {
            var m = ElraVel.Produkt.Logo(groesse);
            m.Effect = new DropShadowEffect { Color = NeonA, BlurRadius = 16, ShadowDepth = 0, Opacity = 0.55 };
            return m;
        }

        // Füllbalken für den Fortschritt: das Glühband auf der dunklen Spur, weich gerundet
        public class Balken : Grid
        {
            /// <summary>
            /// The inner glowing band whose Width shows the progress; the first child is the dark
            /// track behind it.
            /// </summary>
            readonly Border fuellung;
            /// <summary>
            /// Last clamped value, kept so the fill can be recomputed when the bar changes size.
            /// </summary>
            double wert;

            public Balken()
            {
                Height = 8;
                Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(4), Background = Weiss(22),
                    BorderBrush = Weiss(24), BorderThickness = new Thickness(1)
                });
                fuellung = new Border
                {
                    CornerRadius = new CornerRadius(4), Background = Neon(),
                    HorizontalAlignment = HorizontalAlignment.Left, Width = 0,
                    Effect = new DropShadowEffect { Color = Cyan, BlurRadius = 12, ShadowDepth = 0, Opacity = 0.8 }
                };
                Children.Add(fuellung);
                // ActualWidth is 0 before layout, so resizing reapplies the stored value to get
                // the real fill width.
                SizeChanged += (s, a) => Setzen(wert);
            }

            public void Setzen(double w)
            {
                // Clamped to 0..1, so 1.4 becomes 1 and -0.2 becomes 0.
                wert = Math.Max(0, Math.Min(1, w));
                // The fill is never narrower than 8 px: at 200 px width a value of 0.5 gives 100,
                // while 0 or a bar not yet laid out still shows an 8 px stub.
                fuellung.Width = Math.Max(8, ActualWidth * wert);
            }
        }

        // der weiche Glührand, durchscheinend wie Glas
        public static Brush RandVerlauf()
        {
            // Three stops along the diagonal: translucent violet at the start, nearly clear white
            // in the middle at 0.45, and translucent cyan at the end.
            var g = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
            g.GradientStops.Add(new GradientStop(Color.FromArgb(0x90, NeonA.R, NeonA.G, NeonA.B), 0));
            g.GradientStops.Add(new GradientStop(Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF), 0.45));
            g.GradientStops.Add(new GradientStop(Color.FromArgb(0x80, Cyan.R, Cyan.G, Cyan.B), 1));
            return g;
        }

        // Glasrahmen mit weichem farbigem Lichtschimmer in den Ecken
        public static Border Rahmen(UIElement inhalt, double breite, double hoehe)
        {
            // A 140 px gloss strip at the top, fading from faint white to clear; it ignores hit
            // testing so clicks pass through to the content.
            var glanz = new Border { CornerRadius = new CornerRadius(22), IsHitTestVisible = false };
            glanz.Height = 140; glanz.VerticalAlignment = VerticalAlignment.Top;
            glanz.Background = new LinearGradientBrush(
                Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF), Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF), 90);
            // Oversized ellipses pushed partly out of the frame with negative margins, so that
            // only a soft quarter of each radial glow shows in the top right and bottom left
            // corners.
            var lilaEcke = new Ellipse { Width = 560, Height = 320, IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, -160, -140, 0),
                    Fill = new RadialGradientBrush(Color.FromArgb(0x3C, NeonA.R, NeonA.G, NeonA.B), Color.FromArgb(0, NeonA.R, NeonA.G, NeonA.B)) };
            var cyanEcke = new Ellipse { Width = 480, Height = 280, IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(-150, 0, 0, -140),
                    Fill = new RadialGradientBrush(Color.FromArgb(0x2A, Cyan.R, Cyan.G, Cyan.B), Color.FromArgb(0, Cyan.R, Cyan.G, Cyan.B)) };
            // Child order sets the stacking: the glows first, then the gloss, then the content on
            // top.
            var ebene = new Grid { ClipToBounds = true };
            ebene.Children.Add(lilaEcke);
            ebene.Children.Add(cyanEcke);
            ebene.Children.Add(glanz);
            ebene.Children.Add(inhalt);
            // The 20 px margin keeps space around the border where the shadow can draw inside the
            // transparent window.
            var fenster = new Border
            {
                Margin = new Thickness(20), CornerRadius = new CornerRadius(22),
                BorderThickness = new Thickness(1.2), BorderBrush = RandVerlauf(),
                Background = new LinearGradientBrush(Color.FromRgb(0x17, 0x19, 0x28), Color.FromRgb(0x0B, 0x0C, 0x14), 90),
                Effect = new DropShadowEffect { BlurRadius = 28, ShadowDepth = 6, Direction = 270, Opacity = 0.65, Color = Color.FromRgb(0x05, 0x04, 0x12) },
                Child = ebene
            };
            // ClipToBounds cuts only to a rectangle, so on each resize a rounded clip with radius
            // 21, just inside the border's 22, stops the glows from spilling past the round
            // corners.
            ebene.SizeChanged += (s, a) => ebene.Clip = new RectangleGeometry(new Rect(0, 0, ebene.ActualWidth, ebene.ActualHeight), 21, 21);
            return fenster;
        }

        /// <summary>
        /// Must be called before the window is shown, because AllowsTransparency cannot be changed
        /// once the window is visible, and it needs WindowStyle.None.
        /// </summary>
        public static void Fenster(Window w, double breite, double hoehe)
        {
            w.WindowStyle = WindowStyle.None;
            w.AllowsTransparency = true;
            w.Background = Brushes.Transparent;
            // CanMinimize allows minimizing but not resizing, so the size given here stays fixed.
            w.ResizeMode = ResizeMode.CanMinimize;
            w.Width = breite;
            w.Height = hoehe;
            w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            w.FontFamily = new FontFamily("Segoe UI");
            w.UseLayoutRounding = true;
            TextOptions.SetTextFormattingMode(w, TextFormattingMode.Ideal);
        }

        /// <summary>
        /// Meant for a mouse-down handler on the window, so that pressing anywhere except on a
        /// button drags it.
        /// </summary>
        public static void Ziehen(Window w, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Walks up the visual parents of the clicked element and stops when one is not a
            // Visual, which includes the null above the root; a button anywhere on that path
            // cancels the drag so the click stays a click.
            for (DependencyObject d = e.OriginalSource as DependencyObject; d is Visual; d = VisualTreeHelper.GetParent(d))
                if (d is System.Windows.Controls.Primitives.ButtonBase) return;
            // DragMove throws InvalidOperationException when the left button is no longer down,
            // and that case is ignored.
            try { w.DragMove(); } catch (InvalidOperationException) { }
        }

        // Für die Dokumentation: Inhalt gerendert auflegen, nach einem Moment
        // Pixel für Pixel speichern, von der Bühne. Nichts läuft sichtbar an.
        public static void Snapshot(Window w, string datei, Action vorher = null)
        {
            // Without a file name the window is left as it is and shows normally; call this before
            // Show so that the position and the Loaded handler take effect.
            if (datei == null) return;
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            // Placed far off-screen, not activated and kept out of the taskbar, so the window
            // renders without the user seeing it.
            w.Left = w.Top = -10000;
            w.ShowActivated = false;
            w.ShowInTaskbar = false;
            // After load the optional vorher callback can fill or change the content before the
            // capture.
            w.Loaded += (s, a) =>
            {
                if (vorher != null) vorher();
                var t = new System.Windows.Threading.DispatcherTimer
                    { Interval = TimeSpan.FromSeconds(1) };
                // The timer is stopped on its first tick so it fires only once, one second after
                // load; the window content must be a FrameworkElement or the cast fails.
                t.Tick += (c, e) =>
                {
                    t.Stop();
                    Widgets.Snapshot.Speichere((FrameworkElement)w.Content, datei);
                    w.Close();
                };
                t.Start();
            };
        }
    }
}

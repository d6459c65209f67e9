/*
 * Builds the dark glass look that the widgets share: white brushes, colour blending, labelled
 * tiles, line charts drawn on a Canvas, clockwise ring arcs, a 32-pixel tray bitmap and short
 * German duration text. Kachel returns its value and subline TextBlocks through out parameters so
 * that callers can update them later, and each text sits in Passend so it shrinks rather than
 * wraps. Kurve rebuilds its canvas on every call and reads ActualWidth and ActualHeight, so the
 * canvas must already be laid out. EingabeFenster is a borderless, draggable text prompt, and
 * Snapshot renders a laid-out element over a gradient into a double-resolution PNG.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using DrawBrush = System.Drawing.SolidBrush;
using DrawPen = System.Drawing.Pen;

namespace Widgets
{
    /// Gemeinsames Material: dunkle Kacheln mit Lichtkante, Kreisbögen, feine Linienkurven.
    public static class Glas
    {
        public static SolidColorBrush Weiss(byte alpha) => new SolidColorBrush(Color.FromArgb(alpha, 255, 255, 255));

        public static Color Hex(string hex) => (Color)ColorConverter.ConvertFromString(hex);

        public static Color Mix(Color a, Color b, double t)
        {
            // t is clamped first, so values outside 0..1 return a or b unchanged. The byte casts
            // truncate: alpha 0 to 255 at t = 0.5 gives 127.5, which becomes 127.
            t = Math.Max(0, Math.Min(1, t));
            return Color.FromArgb((byte)(a.A + (b.A - a.A) * t), (byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));
        }

        /// <summary>
        /// The fraction is clamped and then truncated, so 0.42 gives 107.1, stored as 107.
        /// </summary>
        public static Color Alpha(Color c, double a) => Color.FromArgb((byte)(Math.Max(0, Math.Min(1, a)) * 255), c.R, c.G, c.B);

        public static Border Kachel(string label, out TextBlock wert, out TextBlock unterzeile)
        {
            // The dash placeholder shows until the caller writes a real value into wert.
            wert = new TextBlock { Text = "–", FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, Margin = new Thickness(0, 1, 0, 0) };
            unterzeile = new TextBlock { FontSize = 9.5, Foreground = Weiss(153) };
            var inhalt = new StackPanel();
            inhalt.Children.Add(Passend(new TextBlock { Text = label, FontSize = 8.5, FontWeight = FontWeights.SemiBold, Foreground = Weiss(136) }));
            inhalt.Children.Add(Passend(wert));
            inhalt.Children.Add(Passend(unterzeile));
            return new Border
            {
                Child = inhalt,
                Margin = new Thickness(3),
                Padding = new Thickness(9, 6, 7, 7),
                CornerRadius = new CornerRadius(10),
                Background = new LinearGradientBrush(Color.FromArgb(30, 255, 255, 255), Color.FromArgb(8, 255, 255, 255), 90),
                BorderBrush = Weiss(26),
                BorderThickness = new Thickness(1),
            };
        }

        /// Einliniger Text wird bei Platzmangel verkleinert, bricht also nicht um und kappt nicht ab.
        public static Viewbox Passend(UIElement inhalt) =>
            new Viewbox { StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Child = inhalt };

        /// <summary>
        /// Draws werte as a polyline from left to right, with an optional gradient fill underneath
        /// and a glowing dot on the last value.
        /// </summary>
        public static void Kurve(Canvas canvas, IList<double> werte, Color farbe, double min, double max, bool fuellen)
        {
            // Clearing first means each call replaces the previous chart instead of stacking on
            // top of it.
            canvas.Children.Clear();
            double breite = canvas.ActualWidth, hoehe = canvas.ActualHeight;
            // With fewer than two points, or before layout has given the canvas a size, the canvas
            // is left empty.
            if (werte.Count < 2 || breite <= 0 || hoehe <= 0) return;
            // A flat range is widened by 1 on each side to avoid dividing by zero. If every value
            // is 5, the range becomes 4..6 and the line runs at mid-height.
            if (max - min < 1e-9) { max += 1; min -= 1; }
            // Four pixels are held back on the right for the head dot. A width of 104 with 11
            // values gives a step of 10, so the last X is 100.
            double schrittweite = (breite - 4) / (werte.Count - 1);
            var punkte = new List<Point>(werte.Count);
            // min maps to hoehe - 3 and max maps to 5. With hoehe 48, min lands at y 45 and max at
            // y 5, leaving margins of 3 px at the bottom and 5 px at the top.
            for (int i = 0; i < werte.Count; i++) punkte.Add(new Point(i * schrittweite, hoehe - 3 - (werte[i] - min) / (max - min) * (hoehe - 8)));
            if (fuellen)
            {
                var flaeche = new StreamGeometry();
                using (var g = flaeche.Open())
                {
                    // The filled figure starts on the bottom edge below the first point, runs
                    // through every point, then drops to the bottom. Closing the figure draws the
                    // edge along the bottom.
                    g.BeginFigure(new Point(punkte[0].X, hoehe), true, true);
                    g.PolyLineTo(punkte, true, true);
                    g.LineTo(new Point(punkte[punkte.Count - 1].X, hoehe), true, false);
                }
                // The geometry is frozen once it is built, so it is read-only from then on.
                flaeche.Freeze();
                // At an angle of 90 the gradient runs from top to bottom, fading from 42 % opacity
                // to fully transparent.
                canvas.Children.Add(new System.Windows.Shapes.Path { Data = flaeche, Fill = new LinearGradientBrush(Alpha(farbe, 0.42), Alpha(farbe, 0.0), 90) });
            }
            var linie = new StreamGeometry();
            using (var g = linie.Open())
            {
                // The figure already starts at the first point, so only the remaining points go to
                // PolyLineTo.
                g.BeginFigure(punkte[0], false, false);
                g.PolyLineTo(punkte.GetRange(1, punkte.Count - 1), true, true);
            }
            linie.Freeze();
            canvas.Children.Add(new System.Windows.Shapes.Path
            {
                Data = linie,
                Stroke = new SolidColorBrush(farbe),
                StrokeThickness = 1.6,
                StrokeLineJoin = PenLineJoin.Round,
            });
            // The white 6 px dot with a coloured glow marks the newest value.
            var kopf = new Ellipse
            {
                Width = 6,
                Height = 6,
                Fill = Brushes.White,
                Effect = new DropShadowEffect { Color = farbe, BlurRadius = 9, ShadowDepth = 0, Opacity = 1 },
            };
            // Shifting by 3, half the dot size, centres the dot on the last point.
            Canvas.SetLeft(kopf, punkte[punkte.Count - 1].X - 3);
            Canvas.SetTop(kopf, punkte[punkte.Count - 1].Y - 3);
            canvas.Children.Add(kopf);
        }

        /// Kreisbogen ab 12 Uhr, rechtsherum, anteil 0..1.
        public static Geometry Bogen(Point mitte, double radius, double anteil)
        {
            // The upper clamp stays below 1 because a full circle would end exactly at its start
            // point and the arc would collapse.
            anteil = Math.Max(0, Math.Min(0.9999, anteil));
            // Shares below 0.002 return an empty geometry, so nothing is drawn.
            if (anteil < 0.002) return Geometry.Empty;
            double winkel = anteil * 2 * Math.PI;
            var geometrie = new StreamGeometry();
            using (var g = geometrie.Open())
            {
                // Twelve o'clock is straight above the centre.
                g.BeginFigure(new Point(mitte.X, mitte.Y - radius), false, false);
                // The end point follows from sin and cos. A share of 0.25 gives an angle of π/2,
                // which lands at three o'clock. Shares above 0.5 need the large-arc flag.
                g.ArcTo(
                    new Point(mitte.X + radius * Math.Sin(winkel), mitte.Y - radius * Math.Cos(winkel)),
                    new System.Windows.Size(radius, radius), 0, anteil > 0.5, SweepDirection.Clockwise, true, false);
            }
            geometrie.Freeze();
            return geometrie;
        }

        public static readonly CultureInfo De = new CultureInfo("de-DE");

        /// Trayicon: dunkle Scheibe, Fuellstand in der Farbe von unten, heller Ring, weißer Glanz oben.
        public static System.Drawing.Bitmap TrayKugel(Color farbe, double fuellung)
        {
            // The bitmap is not disposed here; the caller owns it.
            var bild = new System.Drawing.Bitmap(32, 32);
            using (var g = System.Drawing.Graphics.FromImage(bild))
            using (var hintergrund = new DrawBrush(System.Drawing.Color.FromArgb(255, 18, 26, 36)))
            using (var fuell = new DrawBrush(System.Drawing.Color.FromArgb(255, farbe.R, farbe.G, farbe.B)))
            using (var glanz = new DrawBrush(System.Drawing.Color.FromArgb(110, 255, 255, 255)))
            using (var stift = new DrawPen(System.Drawing.Color.FromArgb(235, 225, 232, 240), 2.2f))
            using (var rand = new System.Drawing.Drawing2D.GraphicsPath())
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.FillEllipse(hintergrund, 2, 2, 28, 28);
                rand.AddEllipse(3, 3, 26, 26);
                // Clipping to the 26 px circle keeps the fill inside the ring.
                g.SetClip(rand);
                // NaN counts as full. With a share of 0.25, the fill starts at y = 3 + 26 × 0.75 =
                // 22.5.
                double anteil = double.IsNaN(fuellung) ? 1 : Math.Max(0, Math.Min(1, fuellung));
                g.FillRectangle(fuell, 0, (float)(3 + 26 * (1 - anteil)), 32, 32);
                g.ResetClip();
                // The ring is drawn after the clip is reset, so it covers the outer edge of the
                // fill.
                g.DrawEllipse(stift, 2, 2, 28, 28);
                g.FillEllipse(glanz, 8, 5, 16, 8);
            }
            return bild;
        }

        public static string Dauer(TimeSpan t)
        {
            // Values are truncated: 59.9 s gives "59 s", and a negative span also lands here.
            if (t.TotalSeconds < 60) return (int)t.TotalSeconds + " s";
            if (t.TotalMinutes < 60) return (int)t.TotalMinutes + " Min";
            // TotalHours includes whole days, and Minutes is only the minute part. 90 minutes
            // gives "1 Std 30 Min", and 120 minutes gives "2 Std".
            int std = (int)t.TotalHours, min = t.Minutes;
            return min == 0 ? std + " Std" : std + " Std " + min + " Min";
        }
    }

    /// Universelle OK/Abbrechen-Eingabe im dunklen Glas-Widget-Stil.
    public class EingabeFenster : Window
    {
        private readonly TextBox feld = new TextBox();
        /// <summary>
        /// Leading and trailing spaces are dropped from the entered text.
        /// </summary>
        public string Wert { get { return feld.Text.Trim(); } }

        public EingabeFenster(string ueberschrift, string vorgabe)
        {
            // WPF requires WindowStyle.None whenever AllowsTransparency is true. Together they let
            // the rounded card float with no window frame.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Topmost = true;
            Title = ueberschrift;
            feld.Text = vorgabe ?? "";
            feld.FontSize = 13;
            feld.Foreground = Brushes.White;
            feld.CaretBrush = Brushes.White;
            feld.Background = Brushes.Transparent;
            feld.BorderThickness = new Thickness(0);
            feld.Padding = new Thickness(10, 7, 10, 7);
            var ok = new Button
            {
                Content = "OK",
                IsDefault = true,
                Padding = new Thickness(18, 5, 18, 5),
                Margin = new Thickness(0, 14, 8, 0),
            };
            // Setting DialogResult closes a window opened with ShowDialog. The IsCancel button and
            // Esc close it with false.
            ok.Click += (_, __) => DialogResult = true;
            var abbruch = new Button
            {
                Content = "Abbrechen",
                IsCancel = true,
                Padding = new Thickness(12, 5, 12, 5),
                Margin = new Thickness(0, 14, 0, 0),
            };
            var aktionen = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            aktionen.Children.Add(ok);
            aktionen.Children.Add(abbruch);
            var inhalt = new StackPanel { Width = 280, Margin = new Thickness(20, 18, 20, 16) };
            inhalt.Children.Add(new TextBlock
            {
                Text = ueberschrift,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                Margin = new Thickness(0, 0, 0, 10),
                TextWrapping = TextWrapping.Wrap,
            });
            inhalt.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(9),
                Background = Glas.Weiss(24),
                BorderBrush = Glas.Weiss(56),
                BorderThickness = new Thickness(1),
                Child = feld,
            });
            inhalt.Children.Add(aktionen);
            // The outer 20 px margin leaves room inside the transparent window for the drop
            // shadow.
            Content = new Border
            {
                Margin = new Thickness(20),
                CornerRadius = new CornerRadius(16),
                Child = inhalt,
                Background = new LinearGradientBrush(Color.FromRgb(42, 52, 66), Color.FromRgb(18, 24, 33), 90),
                BorderBrush = Glas.Weiss(64),
                BorderThickness = new Thickness(1),
                Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 6, Direction = 270, Opacity = 0.6 },
            };
            // The whole window can be dragged, except when the press originates from the text box.
            MouseLeftButtonDown += delegate (object s, MouseButtonEventArgs e) { if (!(e.OriginalSource is TextBox)) DragMove(); };
            // Selecting the default text means typing replaces it at once.
            Loaded += delegate { feld.Focus(); feld.SelectAll(); };
        }
    }

    /// Speichert das aktuelle Overlay-Innere als PNG, mit Verlaufshintergrund statt durchsichtig.
    public static class Snapshot
    {
        public static void Speichere(FrameworkElement inhalt, string datei)
        {
            // Updating layout first ensures ActualWidth and ActualHeight reflect the current
            // content.
            inhalt.UpdateLayout();
            Thickness r = inhalt.Margin;
            // The size includes the margin: an element 300 wide with 20 px margins on each side
            // gives w = 340.
            int w = (int)Math.Ceiling(inhalt.ActualWidth + r.Left + r.Right);
            int h = (int)Math.Ceiling(inhalt.ActualHeight + r.Top + r.Bottom);
            // With an absolute viewbox, no stretching and top-left alignment, the content is
            // copied 1:1 from the origin.
            var quelle = new VisualBrush(inhalt) { ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new Rect(0, 0, w, h), Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top };
            var bild = new DrawingVisual();
            using (var c = bild.RenderOpen())
            {
                // The gradient is painted first so transparent parts of the content show it
                // instead of being see-through.
                c.DrawRectangle(new LinearGradientBrush(Color.FromRgb(43, 51, 64), Color.FromRgb(16, 19, 25), 60), null, new Rect(0, 0, w, h));
                c.DrawRectangle(quelle, null, new Rect(0, 0, w, h));
            }
            // Doubling the pixels at 192 DPI keeps the logical size at w × h, so a width of 340
            // becomes 680 pixels.
            var ziel = new System.Windows.Media.Imaging.RenderTargetBitmap(w * 2, h * 2, 192, 192, PixelFormats.Pbgra32);
            ziel.Render(bild);
            var codec = new System.Windows.Media.Imaging.PngBitmapEncoder();
            codec.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(ziel));
            // A plain file name has no folder part, and the current folder exists already.
            string ordner = System.IO.Path.GetDirectoryName(datei);
            if (!string.IsNullOrEmpty(ordner)) Directory.CreateDirectory(ordner);
            // File.Create overwrites an existing file of the same name.
            using (var datenstrom = File.Create(datei)) codec.Save(datenstrom);
        }
    }
}

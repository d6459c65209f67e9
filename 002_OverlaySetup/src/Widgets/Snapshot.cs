/*
 * Renders a WPF element over a fixed dark gradient background into a PNG file at twice the normal
 * resolution, creating the target folder when needed.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Widgets
{
    /// <summary>Rendert ein Element in eine PNG-Datei, damit sich der Aufbau ohne Mausgeklick prüfen lässt.</summary>
    public static class Snapshot
    {
        public static void Speichere(FrameworkElement inhalt, string datei)
        {
            inhalt.UpdateLayout();
            var rand = inhalt.Margin;
            // The size includes the element's margins and is rounded up: an ActualWidth of 520.3
            // with 20 on each side gives 561, written as 1122 pixels.
            int breite = (int)Math.Ceiling(inhalt.ActualWidth + rand.Left + rand.Right);
            int hoehe = (int)Math.Ceiling(inhalt.ActualHeight + rand.Top + rand.Bottom);
            // Absolute viewbox, no stretch and top-left alignment copy the element at its own
            // scale, without resizing or centering it.
            var quelle = new VisualBrush(inhalt)
            {
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(0, 0, breite, hoehe),
                Stretch = Stretch.None,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top
            };
            var zeichenflaeche = new DrawingVisual();
            using (var zeichnung = zeichenflaeche.RenderOpen())
            {
                zeichnung.DrawRectangle(new LinearGradientBrush(Color.FromRgb(43, 51, 64), Color.FromRgb(16, 19, 25), 60), null, new Rect(0, 0, breite, hoehe));
                zeichnung.DrawRectangle(quelle, null, new Rect(0, 0, breite, hoehe));
            }
            // Doubling the pixel count at 192 DPI keeps the element's device-independent size and
            // doubles the detail.
            var bild = new RenderTargetBitmap(breite * 2, hoehe * 2, 192, 192, PixelFormats.Pbgra32);
            bild.Render(zeichenflaeche);
            var codierer = new PngBitmapEncoder();
            codierer.Frames.Add(BitmapFrame.Create(bild));
            var ordner = Path.GetDirectoryName(datei);
            if (!string.IsNullOrEmpty(ordner)) Directory.CreateDirectory(ordner);
            using (var ziel = File.Create(datei)) codierer.Save(ziel);
        }
    }
}

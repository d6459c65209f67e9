/*
 * Holds the product constants (display price, purchase and relay addresses, data folders, brand
 * colours) and builds the program's icon and logo graphics. The embedded .ico resource is read
 * once into a cached byte array; SymbolEintraege parses its directory into images keyed by width,
 * SymbolPng picks one of those for a requested size, and Symbol decodes the whole icon through the
 * WPF icon decoder. Logo and Wortmarke build new WPF elements from vector geometry and the shared
 * colours on every call.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace ElraVel
{
    /// <summary>
    /// Alles, was am Produkt steht: Name, Herausgeber, Ziffern, Ordner.
    /// </summary>
    public static class Produkt
    {
        public const string Name = "GlowCast";
        public const string Herausgeber = "Evtenor Webdesign";
        public const string Version = "1.6.10";
        public const string Beschreibung = "Stream-Overlays für OBS: Szenen, Ingame, Chat, Alerts, Hype";

        /// <summary>Kennung, unter der Windows das Programm zuordnet.</summary>
        public const string AppId = "GlowCast.Studio";
        /// <summary>Name der ausführbaren Datei.</summary>
        public const string ExeName = "GlowCast.exe";
        /// <summary>Ressource des Programmsymbols im eigenen Programm.</summary>
        public const string SymbolRessource = "GlowCast.ico";

        /// <summary>Preis in Euro, nur zur Anzeige; kassiert wird im Webshop.</summary>
        public const int ProPreisEuro = 29;
        /// <summary>Wohin der Pro-Link führt.</summary>
        public const string KaufAdresse = "https://studio.example/kaufen";
        /// <summary>Englische Entsprechung.</summary>
        public const string KaufAdresseEn = "https://studio.example/en/buy";

        /// <summary>Vermittler für Ko-fi-Benachrichtigungen.</summary>
        public const string KofiRelay = "https://studio.example/api/kofi";

        /// <summary>Vermittler für die Kick-Anbindung.</summary>
        public const string KickRelay = "https://studio.example/api/kick";

        /// <summary>Vermittler für Battle Packs.</summary>
        public const string BattleRelay = "https://studio.example/api/battle";

        /// <summary>Vermittler für die Twitch-Extension.</summary>
        public const string TwitchExtRelay = "https://studio.example/api/twitch-ext";

        /// <summary>
        /// Cache filled by the first SymbolDaten call that finds the resource; it stays null
        /// otherwise, so later calls try again.
        /// </summary>
        static byte[] symbolDaten;
        static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        public static readonly string DatenOrdner = System.IO.Path.Combine(AppData, "GlowCast");
        /// <summary>
        /// Older settings folder; at startup its files are copied into DatenOrdner.
        /// </summary>
        public static readonly string AlterDatenOrdner = System.IO.Path.Combine(AppData, "EvdeBex", "StreamOverlay");
        public static readonly string LokalOrdner = System.IO.Path.Combine(LocalAppData, "GlowCast");
        /// <summary>
        /// Brand colours shared by Logo and Wortmarke.
        /// </summary>
        public static readonly Color Violett = Color.FromRgb(0x8B, 0x5C, 0xFF);
        public static readonly Color Cyan   = Color.FromRgb(0x00, 0xE5, 0xFF);
        public static readonly Color Pink   = Color.FromRgb(0xFF, 0x3C, 0xAC);

        /// <summary>
        /// Die Programmsymbol-Datei (.ico) aus den eigenen Ressourcen, als Rohdaten.
        /// </summary>
        public static byte[] SymbolDaten()
        {
            // Every caller receives the same cached array, so changing its contents changes what
            // later calls see.
            if (symbolDaten != null) return symbolDaten;
            var asm = Assembly.GetExecutingAssembly();
            using (var s = asm.GetManifestResourceStream(SymbolRessource))
            {
                if (s == null) return null;
                using (var m = new MemoryStream())
                {
                    s.CopyTo(m);
                    symbolDaten = m.ToArray();
                }
            }
            return symbolDaten;
        }

        /// <summary>
        /// Alle eingebetteten Größen als Einträge (Breite in Pixeln -> Bilddaten,
        /// aufsteigend sortiert). Die Breite stammt aus dem Verzeichniseintrag.
        /// </summary>
        public static System.Collections.Generic.SortedDictionary<int, byte[]> SymbolEintraege()
        {
            // ICO layout: a 6-byte header with the image count as UInt16 at offset 4, then one
            // 16-byte directory entry per image with the width in byte 0, the data size as Int32
            // at +8 and the data offset as Int32 at +12.
            var res = new System.Collections.Generic.SortedDictionary<int, byte[]>();
            byte[] ico = SymbolDaten();
            if (ico == null || ico.Length < 6) return res;
            int n = BitConverter.ToUInt16(ico, 4);
            for (int i = 0; i < n; i++)
            {
                int d = 6 + 16 * i;
                // A directory cut short by the end of the data stops the scan and keeps the
                // entries read so far.
                if (d + 16 > ico.Length) break;
                // A width byte of 0 means 256 pixels; 48 means 48.
                int w = ico[d] == 0 ? 256 : ico[d];
                int len = BitConverter.ToInt32(ico, d + 8);
                int off = BitConverter.ToInt32(ico, d + 12);
                // Entries whose data would lie outside the file are skipped instead of throwing.
                if (off < 0 || len <= 0 || off + len > ico.Length) continue;
                var raw = new byte[len];
                Buffer.BlockCopy(ico, off, raw, 0, len);
                // Two entries with the same width leave only the later one.
                res[w] = raw;
            }
            return res;
        }

        /// <summary>
        /// Das Symbol mit möglichst genau <paramref name="px"/> Pixeln, damit es
        /// nicht hochskaliert wird.
        /// </summary>
        public static byte[] SymbolPng(int px)
        {
            // Returns the stored image bytes unchanged; with widths 16, 32, 48 and 256, a request
            // for 40 returns the 48 entry and a request for 300 falls through to 256.
            var g = SymbolEintraege();
            if (g.Count == 0) return null;
            // kleinste Größe, die nicht kleiner als gewünscht ist, sonst die größte vorhandene
            foreach (var pair in g)
                if (pair.Key >= px) return pair.Value;
            // The dictionary is sorted ascending, so this loop ends on the largest key.
            int fallbackKey = 0; byte[] fallback = null;
            foreach (var pair in g)
            {
                if (pair.Key > fallbackKey) { fallbackKey = pair.Key; fallback = pair.Value; }
            }
            return fallback;
        }

        /// <summary>
        /// Das Programmsymbol als Frame in der größten vorhandenen Auflösung.
        /// </summary>
        public static BitmapFrame Symbol()
        {
            // Returns null when the resource is missing or cannot be decoded.
            byte[] data = SymbolDaten();
            if (data == null) return null;
            try
            {
                // OnLoad makes the decoder read the whole stream immediately, so the frames do not
                // depend on the stream afterwards.
                var dec = new IconBitmapDecoder(new MemoryStream(data),
                    BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                return dec.Frames.OrderByDescending(f => f.PixelWidth).First();
            }
            catch (Exception) { return null; }
        }

        /// <summary>Das Logo als Vektorgrafik, skalierbar.</summary>
        public static FrameworkElement Logo(double groesse)
        {
            // Absolute coordinates in the path's own geometry space, so the gradient runs
            // diagonally from lower left to upper right along the arc regardless of its bounds.
            var gradV = new LinearGradientBrush { MappingMode = BrushMappingMode.Absolute,
                StartPoint = new Point(103, 409), EndPoint = new Point(409, 103) };
            gradV.GradientStops.Add(new GradientStop(Violett, 0));
            gradV.GradientStops.Add(new GradientStop(Cyan, 0.55));
            gradV.GradientStops.Add(new GradientStop(Color.FromRgb(0xA4, 0x5A, 0xFF), 0.80));
            gradV.GradientStops.Add(new GradientStop(Pink, 1));
            // Fill for the central dot, white in the middle fading to cyan at the edge.
            var grad = new RadialGradientBrush();
            grad.GradientStops.Add(new GradientStop(Colors.White, 0));
            grad.GradientStops.Add(new GradientStop(Color.FromRgb(0x9F, 0xF6, 0xFF), 0.45));
            grad.GradientStops.Add(new GradientStop(Cyan, 1));

            // The arc is a circle of radius 130 around (256,256) that ends in a short horizontal
            // stroke toward the centre; shifting it by -86 puts that centre at (170,170), the
            // middle of the 340 canvas.
            var cv = new Canvas { Width = 340, Height = 340 };
            cv.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M347.9 164.1A130 130 0 1 0 386 256H322"),
                Stroke = gradV, StrokeThickness = 46,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                RenderTransform = new TranslateTransform(-86, -86)
            });
            var kern = new Ellipse { Width = 52, Height = 52, Fill = grad };
            // Left and top at 144 with a size of 52 centre the dot at (170,170), matching the
            // arc's centre.
            Canvas.SetLeft(kern, 144); Canvas.SetTop(kern, 144);
            cv.Children.Add(kern);
            // The Viewbox scales the fixed 340-unit canvas uniformly to the requested size.
            return new Viewbox { Child = cv, Width = groesse, Height = groesse };
        }

        /// <summary>Die Wortmarke, "Cast" in Verlaufsfarbe.</summary>
        public static TextBlock Wortmarke(double groesse)
        {
            // The first run is drawn in a near-white solid colour and the second in a cyan-to-pink
            // gradient.
            var tb = new TextBlock { FontSize = groesse, FontWeight = FontWeights.SemiBold };
            tb.Inlines.Add(new Run("Glow")
            { Foreground = new SolidColorBrush(Color.FromRgb(0xF4, 0xF2, 0xFF)) });
            // Relative points from 0 to 1 stretch the gradient across the second run's own width,
            // whatever the font size.
            var zb = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
            zb.GradientStops.Add(new GradientStop(Cyan, 0));
            zb.GradientStops.Add(new GradientStop(Pink, 1));
            tb.Inlines.Add(new Run("Cast") { Foreground = zb });
            return tb;
        }
    }
}

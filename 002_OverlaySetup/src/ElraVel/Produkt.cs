/*
 * Holds the product's fixed identity values, data folder paths and brand colors, and turns the
 * embedded icon resource into usable images. SymbolDaten reads the icon bytes once and caches
 * them. SymbolEintraege parses the icon directory out of those bytes, and SymbolPng and Symbol
 * pick one image from it, either by requested width or by largest size. Logo instead draws the
 * mark from vector paths, and Wortmarke builds the two-colored lettering; both reuse the shared
 * Violett, Cyan and Pink colors.
 */
using System;
using System.Collections.Generic;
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
    public static class Produkt
    {
        public const string Name = "GlowCast";
        public const string Herausgeber = "Evtenor Webdesign";
        public const string Version = "1.6.10";
        public const string Beschreibung = "Stream-Overlays für OBS: Szenen, Ingame, Chat, Alerts, Hype";
        public const string AppId = "GlowCast.Studio";
        public const string ExeName = "GlowCast.exe";
        /// <summary>Eingebettete Symboldatei der Exe.</summary>
        public const string SymbolRessource = "GlowCast.ico";
        /// <summary>Preis der Pro-Stufe in Euro (ganze Zahl).</summary>
        public const int ProPreisEuro = 29;
        /// <summary>Adresse zum Kaufen.</summary>
        public const string KaufAdresse = "https://overlay-shop.example/kaufen";
        // Englische Fassung der Adresse.
        public const string KaufAdresseEn = "https://overlay-shop.example/en/buy";
        public const string KofiRelay = "https://overlay-shop.example/api/kofi";
        public const string KickRelay = "https://overlay-shop.example/api/kick";
        public const string BattleRelay = "https://overlay-shop.example/api/battle";
        public const string TwitchExtRelay = "https://overlay-shop.example/api/twitch-ext";
        // Nutzerdaten (Name, Design, Plattformen, Sitzung) liegen unter %appdata%.
        public static readonly string DatenOrdner = System.IO.Path.Combine(AppData, "GlowCast");
        // Früherer Datenordner.
        public static readonly string AlterDatenOrdner = System.IO.Path.Combine(AppData, "GlossyWidgets", "StreamOverlay");
        /// <summary>
        /// Lives under the local (non-roaming) application data folder, unlike DatenOrdner, which
        /// uses the roaming one.
        /// </summary>
        public static readonly string LokalOrdner = System.IO.Path.Combine(LocalAppData, "GlowCast");
        /// <summary>
        /// Cache for SymbolDaten; it stays null until the resource has been read successfully once.
        /// </summary>
        static byte[] symbolDaten;

        /// <summary>
        /// These are properties rather than fields, so the static readonly path fields above can
        /// call them whatever the declaration order; a static field declared later would still be
        /// null during their initialization.
        /// </summary>
        static string AppData { get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); } }
        static string LocalAppData { get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } }

        public static readonly System.Windows.Media.Color Violett = System.Windows.Media.Color.FromRgb(139, 92, 255);
        public static readonly System.Windows.Media.Color Cyan = System.Windows.Media.Color.FromRgb(0, 229, 255);
        public static readonly System.Windows.Media.Color Pink = System.Windows.Media.Color.FromRgb(255, 60, 172);

        /// <summary>Die Symboldatei (mehrere Größen in einem Verbund), wie sie von der Exe eingebettet ist.</summary>
        public static byte[] SymbolDaten()
        {
            // After the first successful read the cached bytes are returned. A missing resource is
            // not cached, so each later call looks it up again.
            if (symbolDaten != null) return symbolDaten;
            using (var quelle = Assembly.GetExecutingAssembly().GetManifestResourceStream(SymbolRessource))
            {
                if (quelle == null) return null;
                // The whole stream is copied into a plain array, so the resource stream can be
                // disposed right away.
                using (var kopie = new MemoryStream()) { quelle.CopyTo(kopie); symbolDaten = kopie.ToArray(); }
            }
            return symbolDaten;
        }

        /// <summary>Alle Bilder des Symbols nach Breite, kleinste Größe zuerst.</summary>
        public static SortedDictionary<int, byte[]> SymbolEintraege()
        {
            // Keyed by width, so iteration runs from smallest to largest; if two entries have the
            // same width, only the later one is kept.
            var ergebnis = new SortedDictionary<int, byte[]>();
            byte[] daten = SymbolDaten();
            // The first six bytes are the icon header; anything shorter has no image count to
            // read, so the result stays empty.
            if (daten == null || daten.Length < 6) return ergebnis;
            int anzahl = BitConverter.ToUInt16(daten, 4);
            for (int i = 0; i < anzahl; i++)
            {
                // Each directory entry is 16 bytes long and follows the header: entry 0 starts at
                // 6, entry 2 at 6 + 32 = 38.
                int v = 6 + 16 * i;
                if (v + 16 > daten.Length) break;
                // In the icon format a width byte of 0 means 256 pixels, since one byte only holds
                // up to 255.
                int breite = daten[v] == 0 ? 256 : daten[v];
                // Bytes 8-11 of the entry hold the image's byte length; bytes 12-15 hold its
                // offset from the start of the file.
                int laenge = BitConverter.ToInt32(daten, v + 8);
                int offset = BitConverter.ToInt32(daten, v + 12);
                // Entries whose data would fall outside the array are skipped: with offset 1000
                // and length 500, the data must be at least 1500 bytes long.
                if (offset >= 0 && laenge > 0 && offset + laenge <= daten.Length)
                {
                    var bild = new byte[laenge];
                    Buffer.BlockCopy(daten, offset, bild, 0, laenge);
                    ergebnis[breite] = bild; // PNG-Bilder dürfen als solche eingebettet sein
                }
            }
            return ergebnis;
        }

        /// <summary>Das kleinste Bild, das mindestens so breit ist wie gewünscht (sonst das größte).</summary>
        public static byte[] SymbolPng(int px)
        {
            var eintraege = SymbolEintraege();
            if (eintraege.Count == 0) return null;
            // Ascending order makes the first hit the smallest width that fits. With widths 16,
            // 32, 48 and 256, a request for 40 returns the 48 image, and 0 or less returns the 16
            // one.
            foreach (var eintrag in eintraege) if (eintrag.Key >= px) return eintrag.Value;
            // No entry is wide enough (for example 300 when 256 is the largest), so the widest
            // image is returned.
            return eintraege.Values.Last();
        }

        /// <summary>Das größte Bild der Symboldatei.</summary>
        public static BitmapFrame Symbol()
        {
            byte[] daten = SymbolDaten();
            if (daten == null) return null;
            // Any decoding failure, such as bytes that are not a valid icon, gives null rather
            // than an exception.
            try
            {
                // OnLoad decodes the frames right away, so they stay usable without the stream.
                var decoder = new IconBitmapDecoder(new MemoryStream(daten), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                // OrderByDescending is stable, so among frames of equal width the first one wins.
                return decoder.Frames.OrderByDescending(f => f.PixelWidth).First();
            }
            catch (Exception) { return null; }
        }

        /// <summary>Das Symbol aus Vektorpfaden: flüssig skalierbar für jede Größe.
        /// Die Verläufe hängen an den fest liegenden Punkten der Gestaltung (103, 409)-(409, 103),
        /// statt sich an die Gestaltfläche anzupassen.</summary>
        public static FrameworkElement Logo(double groesse)
        {
            // Absolute mapping places the gradient endpoints in the path's own coordinates, before
            // the -86 translation below, so the color run does not follow the path's bounding box.
            var ring = new LinearGradientBrush
            {
                MappingMode = BrushMappingMode.Absolute,
                StartPoint = new System.Windows.Point(103, 409),
                EndPoint = new System.Windows.Point(409, 103)
            };
            ring.GradientStops.Add(new GradientStop(Violett, 0));
            ring.GradientStops.Add(new GradientStop(Cyan, 0.55));
            ring.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromRgb(164, 90, 255), 0.8));
            ring.GradientStops.Add(new GradientStop(Pink, 1));
            var glanz = new RadialGradientBrush();
            glanz.GradientStops.Add(new GradientStop(Colors.White, 0));
            glanz.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromRgb(159, 246, 255), 0.45));
            glanz.GradientStops.Add(new GradientStop(Cyan, 1));

            // The drawing is laid out once on a fixed 340 canvas; the Viewbox at the end scales it
            // uniformly to groesse.
            var leinwand = new Canvas { Width = 340, Height = 340 };
            leinwand.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M347.9 164.1A130 130 0 1 0 386 256H322"),
                Stroke = ring,
                StrokeThickness = 46,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                RenderTransform = new TranslateTransform(-86, -86)
            });
            // At 144 with a size of 52, the dot's center sits at 170, the middle of the 340
            // canvas.
            var leuchttupfen = new Ellipse { Width = 52, Height = 52, Fill = glanz };
            Canvas.SetLeft(leuchttupfen, 144);
            Canvas.SetTop(leuchttupfen, 144);
            leinwand.Children.Add(leuchttupfen);
            return new Viewbox { Child = leinwand, Width = groesse, Height = groesse };
        }

        /// <summary>Die Wortmarke farblich aufgesplittet: „Glow“ weiß, „Cast“ im Verlauf von Cyan nach Pink.</summary>
        public static TextBlock Wortmarke(double groesse)
        {
            var marke = new TextBlock { FontSize = groesse, FontWeight = FontWeights.SemiBold };
            marke.Inlines.Add(new Run("Glow") { Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(244, 242, 255)) });
            var verlauf = new LinearGradientBrush { StartPoint = new System.Windows.Point(0, 0), EndPoint = new System.Windows.Point(1, 0) };
            verlauf.GradientStops.Add(new GradientStop(Cyan, 0));
            verlauf.GradientStops.Add(new GradientStop(Pink, 1));
            marke.Inlines.Add(new Run("Cast") { Foreground = verlauf });
            return marke;
        }
    }
}

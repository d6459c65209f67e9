/*
 * Derives three hex colours from an image by building a hue histogram of its saturated, mid-light,
 * mostly opaque pixels. The file overload decodes a downscaled, frozen bitmap and hands it to the
 * BitmapSource overload. That overload sorts pixels into ten-degree hue buckets weighted by
 * saturation, smooths the buckets and greedily picks up to three well-separated dominant hues.
 * Each chosen hue is the vector mean of its bucket and both neighbours, and missing tones are
 * filled at fixed offsets from the first one. Finally saturation and lightness are clamped and
 * each tone is converted from HSL to "#RRGGBB".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ElraVel
{
    // Leitet die drei Sender-Farben direkt aus dem Kanal-Logo ab: gezählt werden bunte, kräftige, mittelhelle Bildpunkte
    // (kein weiß, schwarz, transparent) in zehn-Grad-Fächern des Farbkreises, und aus den stärksten Fächern werden primär,
    // sekundär und Akzent gebildet - fehlende Töne werden mit festen Abständen zum stärksten Ton ergänzt.
    public static class LogoFarben
    {
        const int Faecher = 36;               // zehn Grad pro Fach
        /// <summary>
        /// Circular hue distance below which a candidate counts as a duplicate; it applies both to
        /// tones from the image and to fill-in tones.
        /// </summary>
        const double MinAbstand = 35;         // Mindestgrad-Abstand zwischen zwei Tönen

        public sealed class Ergebnis
        {
            public string Primaer, Sekundaer, Akzent;
            /// <summary>
            /// Number of tones actually taken from the image, 0 to 3, counted before any fallback
            /// or fill-in tones are added.
            /// </summary>
            public int AusLogo;
        }

        public static Ergebnis Aus(string datei)
        {
            var bild = new BitmapImage();
            bild.BeginInit();
            bild.UriSource = new Uri(datei);
            bild.CacheOption = BitmapCacheOption.OnLoad;
            // Decoding at 160 pixels wide keeps the per-pixel loop cheap; with only the width set,
            // the height follows the aspect ratio.
            bild.DecodePixelWidth = 160;
            bild.EndInit();
            bild.Freeze();
            return Aus(bild);
        }

        public static Ergebnis Aus(BitmapSource quelle)
        {
            // Pixels are copied as B, G, R, A bytes, four bytes per pixel, so px[i + 2] is red and
            // px[i] is blue below.
            var bgra = quelle.Format == PixelFormats.Bgra32 ? quelle : new FormatConvertedBitmap(quelle, PixelFormats.Bgra32, null, 0);
            int w = bgra.PixelWidth, h = bgra.PixelHeight;
            var px = new byte[w * h * 4];
            bgra.CopyPixels(px, w * 4, 0);

            var gewicht = new double[Faecher]; var saettigung = new double[Faecher]; var helligkeit = new double[Faecher];
            var X = new double[Faecher]; var Y = new double[Faecher];
            for (int i = 0; i < px.Length; i += 4)
            {
                if (px[i + 3] < 128) continue;
                double hh, s, l;
                ZuHsl(px[i + 2], px[i + 1], px[i], out hh, out s, out l);
                if (s < 0.22 || l < 0.10 || l > 0.93) continue;   // unsauber färbende, zu dunkle oder helle Töne auslassen - soll erkennbare Sendertöne ergeben
                int f = (int)(hh / 10.0) % Faecher;
                // Weighting by saturation lets vivid pixels dominate. The cosine and sine sums
                // store each bucket's hue as a vector so it can be averaged across the 0/360 seam.
                double wgt = s;
                gewicht[f] += wgt; saettigung[f] += s * wgt; helligkeit[f] += l * wgt;
                X[f] += Math.Cos(hh * Math.PI / 180.0) * wgt;
                Y[f] += Math.Sin(hh * Math.PI / 180.0) * wgt;
            }

            // Fächer mit beiden Nachbarn (halb gewichtet) glätten.
            var geglaettet = new double[Faecher];
            for (int f = 0; f < Faecher; f++)
                geglaettet[f] = gewicht[(f + Faecher - 1) % Faecher] * 0.5 + gewicht[f] + gewicht[(f + 1) % Faecher] * 0.5;
            double gesamt = gewicht.Sum();

            var toene = new List<double[]>();
            var verwendet = new bool[Faecher];
            while (toene.Count < 3 && gesamt > 0)
            {
                int best = -1;
                for (int f = 0; f < Faecher; f++)
                {
                    if (verwendet[f] || geglaettet[f] <= 0) continue;
                    if (best < 0 || geglaettet[f] > geglaettet[best]) best = f;
                }
                // The first tone is taken whenever any bucket has weight; the second and third
                // must reach 4% of the unsmoothed total weight.
                if (best < 0 || (toene.Count > 0 && geglaettet[best] < gesamt * 0.04)) break;
                verwendet[best] = true;
                double xx = 0, yy = 0, n = 0, sa = 0, la = 0;
                for (int o = -1; o <= 1; o++)
                {
                    int d = (best + o + Faecher) % Faecher;
                    xx += X[d]; yy += Y[d]; n += gewicht[d]; sa += saettigung[d]; la += helligkeit[d];
                }
                if (n <= 0) continue;
                // Averaging vectors instead of degrees matters at the seam: buckets near 355 and 5
                // degrees give a mean near 0, not 180.
                double ton = (Math.Atan2(yy, xx) * 180.0 / Math.PI + 360.0) % 360.0;
                if (toene.Any(g => Abstand(g[0], ton) < MinAbstand)) continue;
                toene.Add(new[] { ton, sa / n, la / n });
            }

            var erg = new Ergebnis { AusLogo = toene.Count };
            if (toene.Count == 0) toene.Add(new[] { 252.0, 0.85, 0.6 });   // kein erkennbarer Ton: sattes Blau
            // Ergänzung: vom stärksten Ton um -78, -144 und +60 Grad ausweichen, mit dessen Sättigung und Helligkeit.
            double grundton = toene[0][0];
            // Example: a first tone of 30 gives candidates 312, 246 and 90, each kept only if it
            // is at least 35 degrees from every tone already present.
            foreach (double z in new double[] { grundton - 78, grundton - 144, grundton + 60 })
            {
                if (toene.Count >= 3) break;
                double tt = (z + 360) % 360;
                if (toene.Any(g => Abstand(g[0], tt) < MinAbstand)) continue;
                toene.Add(new[] { tt, toene[0][1], toene[0][2] });
            }
            // Saturation is raised to at least 0.6 and lightness held within 0.48 to 0.66 before
            // conversion.
            var hex = toene.Take(3).Select(t => Hex(t[0], Math.Max(t[1], 0.6), Math.Min(Math.Max(t[2], 0.48), 0.66))).ToArray();
            erg.Primaer = hex[0]; erg.Sekundaer = hex[1]; erg.Akzent = hex[2];
            return erg;
        }

        static double Abstand(double a, double b)
        {
            double d = Math.Abs(a - b) % 360;
            // Example: 350 and 10 give 340, which folds to 20.
            return d > 180 ? 360 - d : d;
        }

        static void ZuHsl(byte r8, byte g8, byte b8, out double h, out double s, out double l)
        {
            double r = r8 / 255.0, g = g8 / 255.0, b = b8 / 255.0;
            double mx = Math.Max(r, Math.Max(g, b)), mn = Math.Min(r, Math.Min(g, b));
            double c = mx - mn;
            l = (mx + mn) / 2;
            h = 0; s = 0;
            // Grey pixels have no hue and return hue 0 with saturation 0; the caller then drops
            // them through its saturation threshold.
            if (c < 1e-9) return;
            s = l > 0.5 ? c / (2 - mx - mn) : c / (mx + mn);
            // A red maximum with blue above green gives a negative sector, which is shifted by 6;
            // for example red 1, green 0, blue 0.5 gives 5.5, then 330 degrees.
            if (mx == r) h = (g - b) / c + (g < b ? 6 : 0);
            else if (mx == g) h = (b - r) / c + 2;
            else h = (r - g) / c + 4;
            h *= 60.0;
        }

        static string Hex(double h, double s, double l)
        {
            double c = (1 - Math.Abs(2 * l - 1)) * s;
            double x = c * (1 - Math.Abs((h / 60.0) % 2 - 1));
            double m = l - c / 2;
            double r, g, b;
            // Example with the fallback tone 252, 0.85, 0.6: c is 0.68, x is 0.136 and m is 0.26,
            // which gives #6542F0.
            if (h < 60) { r = c; g = x; b = 0; }
            else if (h < 120) { r = x; g = c; b = 0; }
            else if (h < 180) { r = 0; g = c; b = x; }
            else if (h < 240) { r = 0; g = x; b = c; }
            else if (h < 300) { r = x; g = 0; b = c; }
            else { r = c; g = 0; b = x; }
            return "#" + Kanal(r + m) + Kanal(g + m) + Kanal(b + m);
        }

        /// <summary>
        /// Clamps to 0..1, scales to 0..255, rounds and formats as two uppercase hex digits.
        /// </summary>
        static string Kanal(double v) { return ((int)Math.Round(Math.Max(0, Math.Min(1, v)) * 255)).ToString("X2"); }
    }
}

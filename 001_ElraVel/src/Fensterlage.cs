using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;

namespace ElraVel
{
    /// <summary>Die Stelle und Größe des Studio-Fensters merken: beim Start an den selben Platz wie beim letzten Mal.</summary>
    public static class Fensterlage
    {
        private static string Datei { get { return Path.Combine(Speicher.Ordner, "fenster.txt"); } }

        /// <summary>Am Anfang (vor dem Anzeigen): die gemerkte Stelle übernehmen, wenn sie noch auf einen Schirm passt.</summary>
        public static void Anwenden(Window w)
        {
            try
            {
                if (!File.Exists(Datei)) return;
                // Any unparsable part throws and is swallowed below, leaving the default
                // placement.
                double[] t = File.ReadAllText(Datei).Split(';')
                    .Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                if (t.Length != 4 || t.Any(d => double.IsNaN(d) || double.IsInfinity(d))) return;

                // Größe zuerst, auf die aktuelle Schirmkombination begrenzt; dann prüfen, ob die Titelleiste noch sichtbar ist.
                double wb = Math.Max(w.MinWidth, Math.Min(t[2], SystemParameters.VirtualScreenWidth + 40));
                double hb = Math.Max(w.MinHeight, Math.Min(t[3], SystemParameters.VirtualScreenHeight + 40));
                var schirm = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                                      SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
                // The title-bar strip tested is the stored top-left inset by 60/20, 60 high, so
                // the window only counts as reachable if its draggable part is visible.
                var lage = new Rect(t[0] + 60, t[1] + 20, Math.Max(1, wb - 120), 60);
                // Size is applied even when the position is rejected, so the window opens centred
                // with the remembered size.
                w.Width = wb; w.Height = hb;
                if (!schirm.IntersectsWith(lage)) return;     // Monitor abgesteckt: normal in die Mitte
                Rect sicht = Rect.Intersect(schirm, lage);
                // Requires at least 120×30 of that strip on screen; otherwise the stored position
                // is ignored.
                if (sicht.Width < 120 || sicht.Height < 30) return;
                w.WindowStartupLocation = WindowStartupLocation.Manual;
                w.Left = t[0]; w.Top = t[1];
            }
            catch (Exception) { }   // Lage ist nur zum Bequemlichkeit
        }

        /// <summary>Beim Schließen merken (im Normalzustand, nicht im Vollbild/Minimiert).</summary>
        public static void Merken(Window w)
        {
            // Maximised or minimised positions are not stored, so the last normal placement is
            // kept.
            if (Speicher.Aus || w.WindowState != WindowState.Normal) return;   // läuft nur noch ohne Datenträger - Lage ohnehin ohne Belang
            try
            {
                Directory.CreateDirectory(Speicher.Ordner);
                // Rounded values in invariant culture keep the file readable by the double.Parse
                // in Anwenden regardless of locale.
                File.WriteAllText(Datei, String.Join(";", new[] { w.Left, w.Top, w.ActualWidth, w.ActualHeight }
                    .Select(d => Math.Round(d).ToString(CultureInfo.InvariantCulture))), new UTF8Encoding(false));
            }
            catch (Exception) { }   // Lage ist nur zum Bequemlichkeit, nie ein Anlass zu klagen
        }
    }
}

/*
 * Reads the installer's payload from resources embedded in the running assembly. These are the zip
 * archive to unpack, a version text and localized preview images. For the images, a list file of
 * tab-separated lines in the chosen language names each picture, its display name and whether it
 * belongs to Basic; each named picture is decoded into a frozen bitmap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Windows.Media.Imaging;

namespace OverlaySetup
{
    public static class Paket
    {
        /// <summary>
        /// Returns null when no resource of that exact name is embedded.
        /// </summary>
        private static Stream Ressource(string name)
        {
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        }

        public static ZipArchive Zip()
        {
            // Opened read-only; the returned archive owns the stream, and the caller must dispose
            // it.
            return new ZipArchive(Ressource("paket.zip"), ZipArchiveMode.Read);
        }

        public static string Version
        {
            get
            {
                var s = Ressource("version.txt");
                // A missing version.txt gives "?" instead of an exception; the text is trimmed, so
                // a trailing newline in the resource does not show.
                if (s == null) return "?";
                using (var r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd().Trim();
            }
        }

        // Design-Vorschaubilder fürs Setup, mit Namen und Basic-Kennzeichen.
        public sealed class Bild { public System.Windows.Media.ImageSource Quelle; public string Name; public bool Basic; }
        public static List<Bild> Bilder()
        {
            var liste = new List<Bild>();
            // Beschriftungen in der Landessprache liegen im Paket (namen-<code>.txt);
            // fehlt eine, gilt Englisch oder sonst Deutsch.
            string kuerzel = Ressource("namen-" + Sprache.Code + ".txt") != null
                ? Sprache.Code
                : (Sprache.Englisch && Ressource("namen-en.txt") != null ? "en" : "de");
            // Opens the list in the language picked above; if even the fallback list is missing,
            // an empty list is returned.
            var namen = Ressource("namen-" + kuerzel + ".txt");
            if (namen == null) return liste;
            string[] zeilen;
            // Splits on '\n' only; any '\r' left at a line end is stripped per line below.
            using (var r = new StreamReader(namen, Encoding.UTF8)) zeilen = r.ReadToEnd().Split('\n');
            foreach (var z in zeilen)
            {
                // Fields are separated by tabs: the resource suffix, the display name and the
                // Basic flag.
                var f = z.TrimEnd('\r').Split('\t');
                // Only lines with exactly three fields are used, and only if the picture resource
                // exists in the same language. Blank lines and lines with a missing picture are
                // skipped silently.
                var s = f.Length == 3 ? Ressource("bild-" + kuerzel + "-" + f[0]) : null;
                if (s == null) continue;
                var bild = new BitmapImage();
                bild.BeginInit();
                bild.StreamSource = s;
                // OnLoad decodes the whole picture during EndInit, so the bitmap no longer depends
                // on the stream.
                bild.CacheOption = BitmapCacheOption.OnLoad; // Strom kann gleich weg
                bild.EndInit();
                // A frozen bitmap cannot be changed and can be used from threads other than the
                // one that created it.
                bild.Freeze();
                // Basic is true only for the exact lowercase text "basic".
                liste.Add(new Bild { Quelle = bild, Name = f[1], Basic = f[2] == "basic" });
            }
            return liste;
        }
    }
}

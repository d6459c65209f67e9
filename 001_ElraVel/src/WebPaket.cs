/*
 * Serves the web files from a zip embedded as a manifest resource, held in memory as a
 * case-insensitive map from relative path to bytes. Laden fills the map. Lesen normalizes the
 * requested path with Normalisieren and answers from a development folder when one is set,
 * otherwise from the map. Da reports whether start.html can be read, and AlteKopieEntfernen
 * deletes a leftover unpacked copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;

namespace ElraVel
{
    // Der Web-Teil ist ein Paket in der EXE. Er liegt KOMPRIMIERT als Ressource
    // vor und wird in den Speicher gelesen, nicht in Dateien entpackt.
    public static class WebPaket
    {
        public const string Ressource = "web.zip";

        private static Dictionary<string, byte[]> dateien;   // Relativpfad -> Inhalt
        /// <summary>
        /// Describes where the files came from, or why none were loaded.
        /// </summary>
        public static string Quelle = "";
        private static string ordner = null;                 // Entwicklungsordner statt Paket

        public static bool Da { get { return Lesen("start.html") != null; } }

        public static void Laden()
        {
            // Keys compare case-insensitively, so a request for Start.HTML finds start.html.
            var verzeichnis = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            Assembly asm = Assembly.GetExecutingAssembly();
            using (Stream s = asm.GetManifestResourceStream(Ressource))
            {
                // Without the resource the map stays empty, so Lesen finds nothing in it and Da is
                // false unless the development folder supplies start.html.
                if (s == null) { Quelle = "fehlt (kein eingebettetes Paket)"; dateien = verzeichnis; return; }
                using (var zip = new ZipArchive(s, ZipArchiveMode.Read))
                {
                    foreach (var eintrag in zip.Entries)
                    {
                        // Directory entries are skipped and entries that Normalisieren rejects are
                        // left out. A later entry with the same normalized name overwrites an
                        // earlier one.
                        if (eintrag.FullName.EndsWith("/")) continue;
                        string rel = Normalisieren(eintrag.FullName);
                        if (rel == null) continue;
                        using (Stream q = eintrag.Open())
                        using (MemoryStream ms = new MemoryStream())
                        {
                            q.CopyTo(ms);
                            verzeichnis[rel] = ms.ToArray();
                        }
                    }
                }
            }
            // The map is assigned only once it is complete.
            dateien = verzeichnis;
            Quelle = "eingebettet (" + verzeichnis.Count + " Dateien, aus dem Speicher)";
        }

        public static byte[] Lesen(string relativ)
        {
            string rel = Normalisieren(relativ);
            if (rel == null) return null;

            // Entwicklungsordner hat Vorrang und ist pfad-geprüft
            if (ordner != null)
            {
                string p = Path.GetFullPath(Path.Combine(ordner, rel.Replace('/', Path.DirectorySeparatorChar)));
                // The resolved full path must lie below the folder, which rejects anything that
                // escapes it after resolution.
                if (!p.StartsWith(ordner + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;
                if (!System.IO.File.Exists(p)) return null;
                return System.IO.File.ReadAllBytes(p);
            }
            byte[] b;
            return dateien != null && dateien.TryGetValue(rel, out b) ? b : null;
        }

        // Entfernt die früher in den Nutzerordner entpackte Kopie.
        public static void AlteKopieEntfernen()
        {
            try
            {
                string alt = Path.Combine(Produkt.LokalOrdner, "web");
                if (System.IO.Directory.Exists(alt)) System.IO.Directory.Delete(alt, true);
            }
            catch { }
        }

        // Normalisiert und prüft einen Relativpfad. Lehnt alles ausserhalb des Pakets ab:
        // .. , Laufwerke, 8.3-Namen (~), Namen mit Punkt oder Leerzeichen am Ende, Steuerzeichen.
        public static string Normalisieren(string pfad)
        {
            if (pfad == null) return null;
            var teile = new List<string>();
            // Backslashes count as separators, and empty and "." segments are dropped. Example:
            // css\.\\site.css becomes "css/site.css", while "a/../b" or a path made only of
            // slashes yields null.
            foreach (string t in pfad.Replace('\\', '/').Split('/'))
            {
                if (t == "" || t == ".") continue;
                if (t == ".." || t.Contains("~") || t.Contains(":") || t.EndsWith(".") || t.EndsWith(" ")
                    || t.Any(c => c < 32)) return null;
                teile.Add(t);
            }
            return teile.Count == 0 ? null : string.Join("/", teile);
        }
    }
}

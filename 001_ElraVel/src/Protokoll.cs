using System;
using System.IO;
using System.Text;

namespace ElraVel
{
    /// <summary>
    /// Wird bei 512 KiB neu begonnen — niemals den Token schreiben.
    /// </summary>
    public static class Protokoll
    {
        public static string Datei = Path.Combine(Speicher.Ordner, "studio.log");
        private static readonly object sperre = new object();

        /// <summary>Jede Zeile, sobald sie geschrieben ist.</summary>
        public static event Action<string> Neu;

        public static void Schreibe(string text)
        {
            // Only the time of day is written; the date is not part of the line.
            string zeile = DateTime.Now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + "  " + text;
            lock (sperre)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Datei));
                    var info = new FileInfo(Datei);
                    // Once the file exceeds 512 KiB it is deleted and started anew; earlier lines
                    // are lost.
                    if (info.Exists && info.Length > 512 * 1024) File.Delete(Datei);
                    // UTF-8 without BOM, so a file that is appended to or recreated never gets a
                    // BOM in the middle.
                    File.AppendAllText(Datei, zeile + Environment.NewLine, new UTF8Encoding(false));
                }
                catch { /* Protokoll darf den Lauf nicht stören */ }
            }
            // Listeners run outside the lock and get the line even if writing the file failed.
            var n = Neu;
            if (n != null) n(zeile);
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace ElraVel
{
    // Geteilte Mediathek für alle ersetzbaren Medien (Bilder, Töne, Videos). Dateien liegen als `<hash16>.<ext>` im Ordner
    // <Speicher>\medien; der Name ergibt sich aus dem Inhalt, gleiche Dateien werden nur einmal abgelegt.
    public static class Medien
    {
        public static string Ordner { get { return Path.Combine(Speicher.Ordner, "medien"); } }

        public const long MaxGroesse = 20L * 1024 * 1024;     // 20-MB-Deckel pro Datei

        /// <summary>
        /// Only lowercase 16-character hex names with a listed extension are resolved. This
        /// excludes path separators and relative segments such as "..".
        /// </summary>
        static readonly Regex NameMuster = new Regex("^[0-9a-f]{16}\\.(mp3|ogg|wav|png|jpg|jpeg|gif|webp|webm|mp4)$");

        public static readonly string[] Ton = { ".mp3", ".ogg", ".wav" };
        public static readonly string[] Bild = { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".webm", ".mp4" };

        public static bool NameOk(string name, string[] erlaubt)
        {
            if (string.IsNullOrEmpty(name) || !NameMuster.IsMatch(name)) return false;
            // A null list allows every extension that the name pattern accepts.
            return erlaubt == null || erlaubt.Contains(Path.GetExtension(name));
        }

        // Pfad zu einem Mediathek-Namen; nur Namen nach dem Muster werden aufgelöst, sonst null.
        public static string Pfad(string name)
        {
            if (!NameOk(name, null)) return null;
            return Path.Combine(Ordner, name);
        }

        // Inhaltstyp zur Dateiendung, null bei unbekannter Endung.
        public static string Typ(string name)
        {
            switch (Path.GetExtension(name))
            {
                case ".mp3":  return "audio/mpeg";
                case ".ogg":  return "audio/ogg";
                case ".wav":  return "audio/wav";
                case ".png":  return "image/png";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".gif":  return "image/gif";
                case ".webp": return "image/webp";
                case ".webm": return "video/webm";
                case ".mp4":  return "video/mp4";
            }
            return null;
        }

        public static bool IstVideo(string name)
        {
            var e = Path.GetExtension(name ?? "");
            return e == ".webm" || e == ".mp4";
        }

        // Datei in die geteilte Mediathek aufnehmen und den Dateinamen zurückgeben. Die Endung .jpeg wird als .jpg abgelegt.
        public static string Importieren(string quelle, string[] erlaubt)
        {
            // The extension is lowercased, so ".PNG" is accepted. Stored names therefore always
            // match the lowercase pattern.
            var ext = Path.GetExtension(quelle ?? "").ToLowerInvariant();
            if (!erlaubt.Contains(ext))
                throw new InvalidDataException(Sprache.T("Format nicht erlaubt. Möglich: {0}", string.Join(", ", erlaubt)));
            var fi = new FileInfo(quelle);
            if (!fi.Exists) throw new InvalidDataException(Sprache.T("Datei nicht gefunden"));
            // Empty files are rejected together with files over 20 MB, under the same message.
            if (fi.Length == 0 || fi.Length > MaxGroesse) throw new InvalidDataException(Sprache.T("Datei zu groß (höchstens 20 MB)"));

            var bytes = File.ReadAllBytes(quelle);
            // The header check uses the extension from the source file, so ".jpeg" is checked as
            // JPEG before it is renamed to ".jpg".
            if (!KennungPasst(bytes, ext))
                throw new InvalidDataException(Sprache.T("Der Inhalt passt nicht zur Endung {0}", ext));

            // Der Name besteht aus den ersten 8 Byte des SHA-256 über den Inhalt.
            string kennung;
            using (var sha = SHA256.Create())
                kennung = BitConverter.ToString(sha.ComputeHash(bytes), 0, 8).Replace("-", "").ToLowerInvariant();
            var name = kennung + (ext == ".jpeg" ? ".jpg" : ext);
            Directory.CreateDirectory(Ordner);
            var ziel = Path.Combine(Ordner, name);
            // If a file with this name already exists, its content is taken to be the same and it
            // is not written again.
            if (!File.Exists(ziel))
            {
                var tmp = ziel + ".tmp";
                // Writing to a temporary file and then moving it means the final name never holds
                // a partly written file.
                File.WriteAllBytes(tmp, bytes);
                File.Move(tmp, ziel);
            }
            return name;
        }

        // Prüft anhand der Anfangsbytes, ob der Dateiinhalt zur Endung passt.
        public static bool KennungPasst(byte[] d, string ext)
        {
            // Checks that the text appears byte for byte at the given offset, and returns false if
            // the data is too short.
            Func<int, string, bool> steht = (o, s) => d.Length >= o + s.Length && s.Select((c, i) => d[o + i] == (byte)c).All(x => x);
            switch (ext)
            {
                case ".png": return d.Length > 8 && d[0] == 0x89 && steht(1, "PNG");
                case ".jpg":
                case ".jpeg": return d.Length > 3 && d[0] == 0xFF && d[1] == 0xD8 && d[2] == 0xFF;
                case ".gif": return steht(0, "GIF87a") || steht(0, "GIF89a");
                case ".webp": return steht(0, "RIFF") && steht(8, "WEBP");
                case ".wav": return steht(0, "RIFF") && steht(8, "WAVE");
                case ".ogg": return steht(0, "OggS");
                // Accepts either an ID3 tag or an MPEG frame sync, where the first 11 bits are
                // set.
                case ".mp3": return steht(0, "ID3") || (d.Length > 2 && d[0] == 0xFF && (d[1] & 0xE0) == 0xE0);
                case ".webm": return d.Length > 4 && d[0] == 0x1A && d[1] == 0x45 && d[2] == 0xDF && d[3] == 0xA3;
                // The MP4 type marker comes after the 4-byte box length.
                case ".mp4": return steht(4, "ftyp");
            }
            return false;
        }
    }
}

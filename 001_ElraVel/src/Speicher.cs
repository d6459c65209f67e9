/*
 * Loads and saves the settings as einstellungen.json in Ordner, keeping the previous good file as
 * a .bak backup. Laden falls back from the main file to the backup and then to fresh defaults,
 * setting Erststart and Wiederhergestellt along the way. Speichern writes under a lock through a
 * temp file, retries on failure and records the result in ZuletztGespeichert or Fehler. Both
 * success and final failure raise Geaendert. Uebernehmen copies an old data folder to a new one.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Threading;

namespace ElraVel
{
    public static class Speicher
    {
        public static int Uebernehmen(string alt, string neu)
        {
            // Runs only when the target does not exist yet and the source does; otherwise it
            // returns 0. Leftovers from an earlier aborted copy are removed first.
            if (Directory.Exists(neu) || !Directory.Exists(alt)) return 0;
            string tmp = neu + ".uebernahme";
            if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
            Directory.CreateDirectory(tmp);
            int n = 0;
            // Only files directly in the source folder are copied, not subfolders, and .tmp files
            // are skipped. The return value counts the copied files.
            foreach (var datei in Directory.GetFiles(alt))
            {
                var name = Path.GetFileName(datei);
                if (name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;
                File.Copy(datei, Path.Combine(tmp, name), false);
                n++;
            }
            // Erst auf den endgültigen Namen — so sieht niemand eine halbe Kopie.
            Directory.Move(tmp, neu);
            return n;
        }

        public static string Ordner = Produkt.DatenOrdner;
        public static bool Aus;

        public static bool Erststart;
        public static bool Wiederhergestellt;
        public static DateTime? ZuletztGespeichert;
        public static string Fehler;

        public static event Action Geaendert;
        private static void Melden() { var a = Geaendert; if (a != null) a(); }

        private static string Datei { get { return Path.Combine(Ordner, "einstellungen.json"); } }
        private static string Sicherung { get { return Datei + ".bak"; } }
        private static readonly object schreibSperre = new object();

        public static Einstellungen Laden()
        {
            bool hatDatei = File.Exists(Datei), hatSicherung = File.Exists(Sicherung);
            // If the main file exists but cannot be read, it is first kept as .defekt, and then
            // the backup is tried.
            var e = Lesen(Datei);

            // Nicht lesbar → beiseitelegen, nicht überschreiben; aus der Sicherung wiederherstellen.
            if (e == null && hatDatei) try { File.Copy(Datei, Datei + ".defekt", true); } catch { }
            Wiederhergestellt = false;
            if (e == null && hatSicherung)
            {
                e = Lesen(Sicherung);
                Wiederhergestellt = e != null;
                if (Wiederhergestellt) Protokoll.Schreibe("Einstellungen aus der Sicherung wiederhergestellt");
            }
            // True only when neither the file nor the backup existed. A file that is present but
            // broken does not count as a first start.
            Erststart = !hatDatei && !hatSicherung;

            // If all three colors match the Farben defaults (compared without regard to case), the
            // color block is set to null before Normalisieren runs.
            if (e != null && e.farben != null && (e.farben.primaer ?? "").ToUpperInvariant() == "#7C5CFF" && (e.farben.sekundaer ?? "").ToUpperInvariant() == "#00E5FF" && (e.farben.akzent ?? "").ToUpperInvariant() == "#FF3CAC")
                e.farben = null;

            // Reached when nothing was readable, or on a first start. The language is then taken
            // from Sprache.System(), one Twitch social link is added, and the countdown is set ten
            // minutes ahead.
            if (e == null)
            {
                e = new Einstellungen();
                e.SpracheSetzen(Sprache.System());
                e.socials.Add(new Social { plattform = "twitch", name = "streamername" });
                e.countdownZiel = Json.Zeit(DateTimeOffset.Now.AddMinutes(10));
            }
            e.Normalisieren();
            return e;
        }

        private static Einstellungen Lesen(string pfad)
        {
            try
            {
                if (!File.Exists(pfad)) return null;
                return new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 }
                    .Deserialize<Einstellungen>(File.ReadAllText(pfad, Encoding.UTF8));
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Atomar: in eine Temp-Datei schreiben, zurücklesen, dann ersetzen. Die vorige
        /// Datei bleibt als Sicherung liegen. Wiederholt bei blockierter Datei.
        /// </summary>
        public static bool Speichern(Einstellungen e)
        {
            // With Aus set, nothing is written, but the call still reports success.
            if (Aus) return true;
            lock (schreibSperre)
            {
                var daten = new UTF8Encoding(false).GetBytes(Json.Text(e));
                Exception letzter = null;
                // Up to four attempts are made. After each failure the wait grows as 60 <<
                // versuch: 60, 120, 240 and then 480 ms.
                for (int versuch = 0; versuch < 4; versuch++)
                {
                    try
                    {
                        Directory.CreateDirectory(Ordner);
                        string tmp = Datei + ".tmp";
                        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            fs.Write(daten, 0, daten.Length);
                            fs.Flush(true); // fsync
                        }
                        // The temp file must deserialize again before it may replace anything.
                        // Otherwise the attempt fails and the existing file stays as it is.
                        if (Lesen(tmp) == null) throw new InvalidDataException("Probe-Lesen fehlgeschlagen");
                        if (File.Exists(Datei))
                        {
                            // Die vorige Datei NUR als Sicherung gewähren, wenn sie selbst lesbar ist.
                            if (Lesen(Datei) != null) File.Replace(tmp, Datei, Sicherung, true);
                            else File.Replace(tmp, Datei, null, true);
                        }
                        else File.Move(tmp, Datei);
                        // Success clears any earlier error and notifies listeners.
                        ZuletztGespeichert = DateTime.Now;
                        Fehler = null;
                        Melden();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        letzter = ex;
                        Thread.Sleep(60 << versuch);
                    }
                }
                // Only the last exception's message is kept and logged.
                Fehler = letzter.Message;
                Protokoll.Schreibe("Speichern fehlgeschlagen: " + letzter.Message);
                Melden();
                return false;
            }
        }
    }
}

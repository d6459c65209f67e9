/*
 * Builds a highlight video for a marked moment from its replay file, inside a headless Edge
 * instance. Erstellen checks the license, the source file, its format and Edge. It then sets a
 * single-run flag and registers the file under a random key that Ausliefern serves over HTTP with
 * byte ranges. Next it opens clip.html with the settings as query parameters and polls the page's
 * window.clipStand every 500 ms. Once the page reports finished, it fetches the result in base64
 * parts through window.clipTeil. A finally block withdraws the key and clears the flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ElraVel
{
    // „Clip: Höhepunkt“ — schneidet zu einem markierten Moment ein Video
    // aus der Replay-Datei zusammen.
    //
    // Der Schnitt läuft in einer eingebetteten Edge-Instanz, die die Replay-Datei
    // über den lokalen Server abspielt und das Ergebnis in Teilen zurückliefert.
    //
    // Clips sind eine Pro-Funktion; ohne Lizenz wird kein Clip erstellt.
    public class ClipEinst
    {
        /// <summary>
        /// Sent as the clip length, and it also sets the polling timeout to laengeSek + 60 seconds,
        /// 90 by default.
        /// </summary>
        public int laengeSek = 30;
        public string layout = "kamera";
        public string titel = "";
        public bool hinweis = true;
        public string ordner = "";          // leer → Standardordner
    }

    public static class Clips
    {
        public static readonly string[] Endungen = { ".mp4", ".mkv", ".mov", ".webm", ".m4v" };

        // Freigegebene Replay-Dateien, nach zufälliger Kennung.
        private static readonly object sperre = new object();
        /// <summary>
        /// Random key to full file path; Ausliefern answers only for keys present here.
        /// </summary>
        private static readonly Dictionary<string, string> freigaben = new Dictionary<string, string>();

        public static string StandardOrdner
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "GlowCast Clips"); }
        }

        public static string Ordner(ClipEinst c)
        {
            return string.IsNullOrWhiteSpace(c.ordner) ? StandardOrdner : c.ordner;
        }

        /// <summary>
        /// 1 while Erstellen runs, switched atomically with Interlocked.Exchange.
        /// </summary>
        public static bool Beschaeftigt { get { return Volatile.Read(ref laeuft) == 1; } }
        private static int laeuft;

        public static string Quelle(Moment m)
        {
            // "aus" and "nicht aktiv" count as having no replay path; a missing file or an
            // exception from File.Exists also yields null.
            if (m == null || string.IsNullOrEmpty(m.replay) || m.replay == "aus" || m.replay == "nicht aktiv") return null;
            try { return File.Exists(m.replay) ? m.replay : null; }
            catch (Exception) { return null; }
        }

        public static bool FormatOk(string datei)
        {
            // Lowercased so ".MP4" matches as well; a name without extension gives "" and fails.
            string e = (Path.GetExtension(datei) ?? "").ToLowerInvariant();
            return Array.Exists(Endungen, x => x == e);
        }

        // Zufällige Kennung, damit nur ausdrücklich freigegebene Dateien abrufbar sind.
        private static string Freigeben(string datei)
        {
            byte[] b = new byte[16];
            using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
            // 16 random bytes become 32 lowercase hex characters.
            string k = BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
            lock (sperre) freigaben[k] = datei;
            return k;
        }

        private static void Zurueckziehen(string k) { lock (sperre) freigaben.Remove(k); }

        // Liefert die freigegebene Datei aus, mit Unterstützung für Byte-Bereiche.
        public static void Ausliefern(HttpListenerRequest req, HttpListenerResponse res, string kennung)
        {
            string datei;
            lock (sperre) freigaben.TryGetValue(kennung ?? "", out datei);
            // An unknown key or a file deleted since registration both get 404.
            if (datei == null || !File.Exists(datei)) { res.StatusCode = 404; res.Close(); return; }
            string ext = Path.GetExtension(datei).ToLowerInvariant();
            // Any extension not listed, including .mp4 and .m4v, is sent as video/mp4.
            res.ContentType = ext == ".mkv" ? "video/x-matroska" : ext == ".webm" ? "video/webm" : ext == ".mov" ? "video/quicktime" : "video/mp4";
            res.Headers["Accept-Ranges"] = "bytes";

            // Sharing read, write and delete lets the file be served while another process still
            // has it open.
            using (var quelle = new FileStream(datei, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                long laenge = quelle.Length, von = 0, bis = laenge - 1;
                string r = req.Headers["Range"];
                // Only a single range is honored; a header listing several ranges falls through to
                // a full 200 response.
                if (!string.IsNullOrEmpty(r) && r.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase) && r.IndexOf(',') < 0)
                {
                    string[] t = r.Substring(6).Split('-');
                    long n;
                    // Suffix range, e.g. length 1000 and "bytes=-200" gives 800–999; a suffix
                    // longer than the file starts at 0.
                    if (t[0].Length == 0 && long.TryParse(t[1], NumberStyles.None, CultureInfo.InvariantCulture, out n)) von = Math.Max(0, laenge - n);
                    else if (long.TryParse(t[0], NumberStyles.None, CultureInfo.InvariantCulture, out n))
                    {
                        von = n;
                        // "bytes=100-" gives 100–999 for a 1000-byte file, and "bytes=100-5000"
                        // clamps the end to 999.
                        if (t.Length > 1 && long.TryParse(t[1], NumberStyles.None, CultureInfo.InvariantCulture, out n)) bis = Math.Min(n, laenge - 1);
                    }
                    if (von >= laenge || von > bis) { res.StatusCode = 416; res.Headers["Content-Range"] = "bytes */" + laenge; res.Close(); return; }
                    res.StatusCode = 206;
                    res.Headers["Content-Range"] = "bytes " + von + "-" + bis + "/" + laenge;
                }
                else res.StatusCode = 200;

                // Inclusive range, so 800–999 sends 200 bytes.
                long rest = bis - von + 1;
                res.ContentLength64 = rest;
                // HEAD gets status and headers with the length, but no body.
                if (req.HttpMethod == "HEAD") { res.Close(); return; }
                quelle.Seek(von, SeekOrigin.Begin);
                byte[] puf = new byte[256 * 1024];
                try
                {
                    while (rest > 0)
                    {
                        // Reads at most one buffer or the remaining count, and stops early if the
                        // file ends sooner.
                        int n = quelle.Read(puf, 0, (int)Math.Min(puf.Length, rest));
                        if (n <= 0) break;
                        res.OutputStream.Write(puf, 0, n);
                        rest -= n;
                    }
                }
                catch (HttpListenerException) { /* Verbindung abgebrochen */ }
                catch (IOException) { }
            }
            // The connection may already be gone, so errors on close are ignored.
            try { res.Close(); } catch (Exception) { }
        }

        public static string DateiName(Moment m, DateTime jetzt)
        {
            DateTime zeit;
            // Falls back to the given time if the moment is null or its time does not parse, then
            // formats it as local time.
            if (m == null || !DateTime.TryParse(m.zeit, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out zeit)) zeit = jetzt;
            return "GlowCast-Clip_" + zeit.ToLocalTime().ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture) + ".mp4";
        }

        /// <summary>
        /// Maps error codes reported by the page to messages; unknown codes get the generic read
        /// error.
        /// </summary>
        public static string Meldung(string code)
        {
            switch (code)
            {
                case "format": return Sprache.T("Edge kann dieses Videoformat nicht lesen. Stell in OBS unter Einstellungen → Ausgabe → Aufnahme das Format auf MP4 oder MKV und den Encoder auf H.264.");
                case "mp4": return Sprache.T("Edge auf diesem PC kann kein MP4 aufnehmen. Bitte Microsoft Edge aktualisieren.");
                case "abspielen": return Sprache.T("Edge konnte das Video nicht abspielen.");
                default: return Sprache.T("Die Replay-Datei ließ sich nicht lesen.");
            }
        }

        // fortschritt: 0–1. Liefert den Dateipfad des fertigen Clips.
        public static async Task<string> Erstellen(Moment m, string basis, Einstellungen e, IProgress<double> fortschritt, CancellationToken tok)
        {
            // These checks run before the flag is set, so failing them leaves a running clip
            // untouched.
            if (!Lizenz.Premium) throw new InvalidOperationException(Sprache.T("Nur mit {0} Pro", "GlowCast"));
            string quelle = Quelle(m);
            if (quelle == null) throw new FileNotFoundException(Sprache.T("Zu diesem Moment gibt es keine Replay-Datei (mehr)."));
            if (!FormatOk(quelle)) throw new NotSupportedException(Meldung("format"));
            string edge = Grafiken.EdgePfad();
            if (edge == null) throw new FileNotFoundException(Sprache.T("Microsoft Edge wurde nicht gefunden."));

            // Exchange returns the previous value; 1 means another run holds the flag, and this
            // throw lies outside the try, so that run's flag is not reset here.
            if (Interlocked.Exchange(ref laeuft, 1) == 1) throw new InvalidOperationException(Sprache.T("Es wird gerade schon ein Clip gebaut."));
            var freigabe = Freigeben(quelle);
            string ziel = null;
            try
            {
                ClipEinst c = e.clips;
                var k = e.kamera;
                string titel = string.IsNullOrWhiteSpace(c.titel) ? "" : c.titel.Trim();
                // Any layout other than "spiel" becomes "kamera"; _k carries the first 8 key
                // characters so this page can be recognized.
                string url = basis + "clip.html?q=" + freigabe
                    + "&dauer=" + c.laengeSek.ToString(CultureInfo.InvariantCulture)
                    + "&layout=" + (c.layout == "spiel" ? "spiel" : "kamera")
                    + "&kx=" + k.x + "&ky=" + k.y + "&kw=" + k.breite + "&kh=" + k.hoehe
                    + "&titel=" + Uri.EscapeDataString(titel)
                    + "&name=" + Uri.EscapeDataString(e.AnzeigeName() ?? "")
                    + "&hinweis=" + (c.hinweis ? "1" : "0")
                    + "&_k=" + freigabe.Substring(0, 8);

                Grafiken.EdgeBrowser browser = await Grafiken.EdgeBrowser.Starten(
                    edge,
                    tok,
                    "--autoplay-policy=no-user-gesture-required");
                using (browser)
                {
                    await browser.Oeffnen(url, 1080, 1920, tok);
                    var anfang = Stopwatch.StartNew();
                    Dictionary<string, object> stand = null;
                    while (true)
                    {
                        await Task.Delay(500, tok);
                        // nur der Stand der Seite mit dieser Freigabe zählt
                        var roh = await browser.Auswerten("location.search.indexOf('_k=" + freigabe.Substring(0, 8) + "') !== -1 && window.clipStand ? window.clipStand : null", tok);
                        stand = roh as Dictionary<string, object>;
                        string phase = stand == null ? "laden" : Json.Str(stand, "phase");
                        if (phase == "fertig") break;
                        if (phase == "fehler") throw new IOException(Meldung(Json.Str(stand, "meldung")));
                        // The page's share value is reported as progress, and a missing number
                        // counts as 0.
                        if (fortschritt != null && stand != null) fortschritt.Report(Json.Zahl(stand["anteil"]) ?? 0);
                        // A 30-second clip fails after 90 seconds without the finished phase.
                        if (anfang.Elapsed.TotalSeconds > c.laengeSek + 60) throw new TimeoutException(Sprache.T("Der Clip wurde nicht fertig (Zeitlimit)."));
                    }

                    // Der fertige Clip wird in Teilen aus der Seite geholt und im
                    // Zielordner gespeichert.
                    int anzahl = (int)(Json.Zahl(stand["teile"]) ?? 0);
                    string ordner = Ordner(c);
                    Directory.CreateDirectory(ordner);
                    ziel = Path.Combine(ordner, DateiName(m, DateTime.Now));
                    // If the name is taken, -2, -3 and so on are appended until a free name is
                    // found.
                    for (int i = 2; File.Exists(ziel); i++) ziel = Path.Combine(ordner, Path.GetFileNameWithoutExtension(DateiName(m, DateTime.Now)) + "-" + i + ".mp4");

                    // Parts go to a ".teil" file first, so the final name appears only once every
                    // part has been written.
                    string tmp = ziel + ".teil";
                    using (var datei = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                    {
                        // The reported part count is clamped to 0–400.
                        for (int i = 0; i < TeileBegrenzt(anzahl); i++)
                        {
                            var t = await browser.Auswerten("window.clipTeil(" + i + ")", tok);
                            byte[] bytes = Convert.FromBase64String((string)t);
                            await datei.WriteAsync(bytes, 0, bytes.Length, tok);
                        }
                    }
                    // An empty result is deleted and reported as an error instead of being saved.
                    if (new FileInfo(tmp).Length == 0) { File.Delete(tmp); throw new IOException(Sprache.T("Edge lieferte ein leeres Video.")); }
                    File.Move(tmp, ziel);
                }
                if (fortschritt != null) fortschritt.Report(1);
                Protokoll.Schreibe("Clip: " + ziel);
                return ziel;
            }
            finally
            {
                // Runs on success, error and cancellation alike, so the file stops being served
                // and a new clip can start.
                Zurueckziehen(freigabe);
                Interlocked.Exchange(ref laeuft, 0);
            }
        }

        /// <summary>
        /// Example: 500 becomes 400 and -3 becomes 0.
        /// </summary>
        private static int TeileBegrenzt(int n) { return Math.Max(0, Math.Min(n, 400)); }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace ElraVel
{
    // Der lokale Server für die Overlay-Seiten (OBS-Browserquellen) auf http://localhost:<Port>/.
    // Nur localhost: das Programm installiert ohne Adminrechte.
    //
    // Wege (die Seiten benutzen genau diese):
    //   GET  /                         Übersicht (index.html des Pakets)
    //   GET  /<datei>                  Dateien des Pakets (WebPaket); Pro-Seiten und gesperrte Designs
    //                                  unter varianten/<name>/ zeigen ohne Pro eine Sperrseite
    //   GET  /ereignisse?seite=<name>  Ereignisstrom (Server-Sent Events), je Ereignis
    //                                  "event: <typ>" + "data: <json>". Gleich nach dem Verbinden
    //                                  der Gesamtstand, ein Ereignis je Teil unter dem Namen, unter
    //                                  dem sein Modul sendet (einstellungen, sitzung, hype, musik …),
    //                                  danach jedes Verteilen.
    //   POST /ereignis                 Ereignis von außen (TikFinity, Streamer.bot), JSON, höchstens
    //                                  32 KB, Kopf X-Overlay-Schluessel, wenn ein Schlüssel gesetzt ist
    //   *    /steuerung/…              Bedienpult (OBS-Dock) und Stream Deck, nur mit Pro
    //   GET  /tts/<id>.wav             Vorlese-Ton eines Alerts
    //   GET  /musik/cover?v=…          Album-Cover der laufenden Musik
    //   GET  /clip/<kennung>           freigegebene Replay-Datei für clip.html (mit Byte-Bereichen)
    //   GET  /medien/<name>            eigene Alert-Medien aus dem Ordner „medien“, nur mit Pro
    //   GET  /daten/bestenliste?zeitraum=&art=&waehrung=&anzahl=
    //   GET  /daten/ruhmeshalle?art=&anzahl=
    //   GET  /daten/story
    //   GET  /daten/zeitkapsel
    //   GET  /daten/pixelwand
    //   GET  /daten/sitzung
    public class Webserver
    {
        public const int ErsterPort = 7373, LetzterPort = 7392;
        private const int MaxSeiten = 64;            // offene Ereignisströme
        private const int MaxWarte = 256;             // ungesendete Ereignisse je Seite
        private const int MaxEingang = 32 * 1024;     // POST /ereignis

        // Eine offene Seite am Ereignisstrom. Geschrieben wird immer nur ein Stück zugleich;
        // was in der Zeit kommt, wartet in der Reihe.
        private sealed class Seite
        {
            public string Name;
            public bool Obs;
            public HttpListenerResponse Antwort;
            public readonly Queue<byte[]> Warte = new Queue<byte[]>();
            public bool Schreibt, Zu;
        }

        private readonly Func<Einstellungen> einst;
        private readonly object sperre = new object();
        private readonly List<Seite> seiten = new List<Seite>();
        private HttpListener lauscher;
        private Timer ping;
        private volatile int port;
        private volatile string fehler;

        /// <summary>Meldet sich eine Seite aus dem Browser von OBS an.</summary>
        public static event Action ObsQuelleVerbunden;

        public Webserver(Func<Einstellungen> einst)
        {
            this.einst = einst;
        }

        public int Port { get { return port; } }
        public string Adresse { get { return "http://localhost:" + Port.ToString(CultureInfo.InvariantCulture) + "/"; } }
        public bool Laeuft { get { var l = lauscher; return l != null && l.IsListening; } }
        public string Fehler { get { return fehler; } }
        public bool SeitenDa { get { return WebPaket.Da; } }
        public int ClientAnzahl { get { lock (seiten) return seiten.Count; } }

        /// <summary>Die Seiten, die OBS gerade offen hat.</summary>
        public List<string> ObsSeiten()
        {
            var l = new List<string>();
            lock (seiten) foreach (var s in seiten) if (s.Obs) l.Add(s.Name);
            return l;
        }

        /// <summary>Erster freier Port ab 7373; ist keiner frei, bleibt der Server aus (Fehler gesetzt).</summary>
        public void Starten()
        {
            lock (sperre)
            {
                if (Laeuft) return;
                for (int p = ErsterPort; p <= LetzterPort; p++)
                {
                    var l = new HttpListener();
                    l.Prefixes.Add("http://localhost:" + p.ToString(CultureInfo.InvariantCulture) + "/");
                    // Belegt (oder sonst nicht zu binden): der nächste Port.
                    try { l.Start(); }
                    catch (Exception) { l.Close(); continue; }
                    lauscher = l; port = p; fehler = null;
                    new Thread(() => Annehmen(l)) { IsBackground = true, Name = "Webserver" }.Start();
                    // Ein Kommentar alle 15 s hält die Ströme offen und findet geschlossene Seiten.
                    ping = new Timer(_ => Ueberallhin(Encoding.UTF8.GetBytes(":\n\n")), null, 15000, 15000);
                    return;
                }
                port = 0;
                fehler = Sprache.T("Kein freier Port zwischen {0} und {1}", ErsterPort, LetzterPort);
            }
        }

        public void Beenden()
        {
            lock (sperre)
            {
                if (ping != null) { ping.Dispose(); ping = null; }
                if (lauscher != null) { try { lauscher.Close(); } catch (Exception) { } lauscher = null; }
                port = 0;
            }
            Seite[] alle;
            lock (seiten) alle = seiten.ToArray();
            foreach (var s in alle) Trennen(s);
        }

        /// <summary>Ein Ereignis an alle offenen Seiten. Der Inhalt wird sofort festgehalten;
        /// geschrieben wird im Hintergrund, eine langsame Seite hält niemanden auf.</summary>
        public void Verteilen(string typ, Dictionary<string, object> daten)
        {
            Ueberallhin(Nachricht(typ, daten));
        }

        /// <summary>Ein Ereignis im Format der Server-Sent Events.</summary>
        public static byte[] Nachricht(string typ, object daten)
        {
            return Encoding.UTF8.GetBytes("event: " + typ + "\ndata: " + Json.Text(daten) + "\n\n");
        }

        private void Ueberallhin(byte[] b)
        {
            Seite[] alle;
            lock (seiten) alle = seiten.ToArray();
            foreach (var s in alle) Senden(s, b);
        }

        private void Senden(Seite s, byte[] b)
        {
            bool voll, los = false;
            lock (s)
            {
                if (s.Zu) return;
                voll = s.Warte.Count >= MaxWarte;
                if (!voll) { s.Warte.Enqueue(b); los = !s.Schreibt; s.Schreibt = true; }
            }
            // Wer nicht mehr nachkommt, wird getrennt und holt sich beim Neuverbinden den Stand.
            if (voll) Trennen(s);
            else if (los) ThreadPool.QueueUserWorkItem(_ => Weiter(s));
        }

        // Schreibt das nächste Stück; nur einer schreibt zugleich (Schreibt).
        private void Weiter(Seite s)
        {
            byte[] b;
            lock (s)
            {
                if (s.Zu || s.Warte.Count == 0) { s.Schreibt = false; return; }
                b = s.Warte.Dequeue();
            }
            try
            {
                s.Antwort.OutputStream.WriteAsync(b, 0, b.Length).ContinueWith(t =>
                {
                    if (t.Exception != null) Trennen(s); else Weiter(s);
                });
            }
            catch (Exception) { Trennen(s); }
        }

        private void Trennen(Seite s)
        {
            lock (seiten) seiten.Remove(s);
            lock (s) { if (s.Zu) return; s.Zu = true; s.Warte.Clear(); }
            try { s.Antwort.Abort(); } catch (Exception) { }
        }

        private void Annehmen(HttpListener l)
        {
            while (true)
            {
                HttpListenerContext k;
                try { k = l.GetContext(); }
                catch (Exception) { if (l.IsListening) continue; return; }
                ThreadPool.QueueUserWorkItem(_ => Bearbeiten(k));
            }
        }

        private void Bearbeiten(HttpListenerContext k)
        {
            HttpListenerRequest req = k.Request;
            HttpListenerResponse res = k.Response;
            bool offen = false;   // Ereignisstrom und Clip schließen selbst
            try { offen = Weg(req, res); }
            catch (Exception ex)
            {
                Protokoll.Schreibe("Webserver: " + req.HttpMethod + " " + req.Url.AbsolutePath + " – " + ex.Message);
                try { res.StatusCode = 500; } catch (Exception) { }
            }
            finally { if (!offen) try { res.Close(); } catch (Exception) { } }
        }

        // Verteilt eine Anfrage; true, wenn die Antwort offen bleibt oder schon geschlossen ist.
        private bool Weg(HttpListenerRequest req, HttpListenerResponse res)
        {
            int p = port;
            if (!ObsSteuerpult.HostOk(req, p)) { Text(req, res, 403, Sprache.T("Host nicht erlaubt")); return false; }
            string weg = req.Url.AbsolutePath;
            if (weg.StartsWith("/steuerung/", StringComparison.Ordinal)) { Pult(req, res, p); return false; }
            if (weg == "/ereignis") { Eingang(req, res); return false; }
            if (req.HttpMethod != "GET" && req.HttpMethod != "HEAD") { Text(req, res, 405, Sprache.T("Methode nicht erlaubt")); return false; }
            if (weg == "/ereignisse") return Strom(req, res);
            if (weg.StartsWith("/clip/", StringComparison.Ordinal)) { Clips.Ausliefern(req, res, weg.Substring(6)); return true; }
            if (weg.StartsWith("/tts/", StringComparison.Ordinal))
            {
                byte[] wav = Sprachausgabe.Holen(weg.Substring(5));
                if (wav == null) Text(req, res, 404, Sprache.T("Nicht gefunden"));
                else Schreiben(req, res, 200, "audio/wav", wav);
                return false;
            }
            if (weg == "/musik/cover")
            {
                string typ;
                byte[] bild = Musik.Cover(out typ);
                if (bild == null || bild.Length == 0) Text(req, res, 404, Sprache.T("Nicht gefunden"));
                else Schreiben(req, res, 200, typ ?? "image/png", bild);
                return false;
            }
            if (weg.StartsWith("/medien/", StringComparison.Ordinal)) { Medium(req, res, weg.Substring(8)); return false; }
            if (weg.StartsWith("/daten/", StringComparison.Ordinal)) { Daten(req, res, weg.Substring(7)); return false; }
            Datei(req, res, weg == "/" ? "index.html" : Uri.UnescapeDataString(weg));
            return false;
        }

        private static void Pult(HttpListenerRequest req, HttpListenerResponse res, int p)
        {
            if (!Lizenz.ObsFrei) { Text(req, res, 403, Sprache.T("OBS-Dock nur mit {0} Pro", Produkt.Name)); return; }
            ObsSteuerpult.Bearbeiten(req, res, p);
        }

        // POST /ereignis: ein Ereignis von außen, geprüft wie jedes andere (Ereignis.Pruefen).
        private void Eingang(HttpListenerRequest req, HttpListenerResponse res)
        {
            if (req.HttpMethod != "POST") { Text(req, res, 405, Sprache.T("Nur POST")); return; }
            if (!string.Equals((req.ContentType ?? "").Split(';')[0].Trim(), "application/json", StringComparison.OrdinalIgnoreCase))
            { Text(req, res, 415, Sprache.T("Nur Content-Type: application/json")); return; }
            if (req.ContentLength64 > MaxEingang) { Text(req, res, 413, Sprache.T("Zu groß (max. 32 KB)")); return; }
            string soll = einst().eingangSchluessel;
            if (!string.IsNullOrEmpty(soll) && !ObsSteuerpult.TokenOk(req.Headers["X-Overlay-Schluessel"], soll))
            { Text(req, res, 401, Sprache.T("Schlüssel fehlt oder falsch (Kopf X-Overlay-Schluessel)")); return; }

            // Ohne Längenangabe (chunked) wird ebenfalls nach 32 KB abgebrochen.
            var ms = new MemoryStream();
            byte[] puf = new byte[8192];
            int n;
            while ((n = req.InputStream.Read(puf, 0, puf.Length)) > 0)
            {
                ms.Write(puf, 0, n);
                if (ms.Length > MaxEingang) { Text(req, res, 413, Sprache.T("Zu groß (max. 32 KB)")); return; }
            }
            Dictionary<string, object> roh;
            try { roh = Json.Objekt(Encoding.UTF8.GetString(ms.ToArray())); }
            catch (Exception) { roh = null; }
            if (roh == null) { Text(req, res, 400, Sprache.T("Kein gültiges JSON-Objekt")); return; }
            string typ;
            Dictionary<string, object> daten;
            try { daten = Ereignis.Pruefen(roh, out typ); }
            catch (FormatException ex) { Text(req, res, 400, ex.Message); return; }
            Zentrale.Senden(typ, daten);
            Schreiben(req, res, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(Json.Text(new Dictionary<string, object> { { "ok", true }, { "typ", typ } })));
        }

        // GET /ereignisse?seite=<name>: bleibt offen, bis die Seite geht oder der Server endet.
        private bool Strom(HttpListenerRequest req, HttpListenerResponse res)
        {
            string name = (req.QueryString["seite"] ?? "").Trim();
            var s = new Seite
            {
                Name = name.Length > 60 ? name.Substring(0, 60) : name,
                Obs = (req.UserAgent ?? "").IndexOf("OBS", StringComparison.Ordinal) >= 0,
                Antwort = res,
                Schreibt = true   // bis der Gesamtstand in der Reihe steht
            };
            lock (seiten)
            {
                if (seiten.Count < MaxSeiten) seiten.Add(s);
                else s = null;
            }
            if (s == null) { Text(req, res, 503, Sprache.T("Zu viele Verbindungen")); return false; }
            res.ContentType = "text/event-stream; charset=utf-8";
            res.Headers["Cache-Control"] = "no-cache";
            res.SendChunked = true;
            if (s.Obs) { var a = ObsQuelleVerbunden; if (a != null) try { a(); } catch (Exception) { } }
            try
            {
                // Was seit der Anmeldung verteilt wurde, steht schon davor; der Stand ist nie älter.
                foreach (var t in Gesamtstand())
                    if (t.Value != null) { var b = Nachricht(t.Key, t.Value); lock (s) s.Warte.Enqueue(b); }
            }
            catch (Exception) { Trennen(s); throw; }
            Weiter(s);
            return true;
        }

        // Der Stand, den eine Seite beim Verbinden bekommt, je Teil unter dem Ereignisnamen
        // seines Moduls. Null heißt: gerade nichts (z. B. keine Werbepause).
        private Dictionary<string, object> Gesamtstand()
        {
            int hype = Zentrale.Hype.Wert;
            return new Dictionary<string, object>
            {
                { "einstellungen", einst().Oeffentlich() },
                { "sitzung", Zentrale.Sitzung.Objekt() },
                { "hype", new Dictionary<string, object> { { "wert", hype }, { "stufe", Math.Min(5, 1 + hype / 20) } } },
                { "musik", Musik.Aktuell },
                { "timer", Subathon.Objekt() },
                { "quest", Quests.Objekt() },
                { "umfrage", DesignWahl.Laufend() },
                { "werbung", Werbung.Zustand() },
                { "tauziehen", Tauziehen.Objekt() },
                { "level", StreamLevel.Objekt() },
                { "bingo", EventBingo.Objekt() },
                { "boss", ChatBoss.Objekt() },
                { "battle", StreamBattle.Objekt() },
                { "welt", StreamWelt.Objekt() },
                { "zeitkapsel", Zeitkapsel.Objekt() },
                { "ghost", GhostHud.Objekt() },
                { "spielfarbe", Spielfarben.Letzte }
            };
        }

        // GET /medien/<name>: eigene Alert-Medien aus der Mediathek.
        private static void Medium(HttpListenerRequest req, HttpListenerResponse res, string name)
        {
            if (!Lizenz.AlertMedienFrei) { Text(req, res, 403, Sprache.T("Eigene Alert-Medien nur mit {0} Pro", Produkt.Name)); return; }
            if (!Medien.NameOk(name, null)) { Text(req, res, 400, Sprache.T("Ungültiger Name")); return; }
            string pfad = Medien.Pfad(name);
            if (!File.Exists(pfad)) { Text(req, res, 404, Sprache.T("Nicht gefunden")); return; }
            Schreiben(req, res, 200, Medien.Typ(name), File.ReadAllBytes(pfad));
        }

        // GET /daten/<name>: was die Seiten als JSON abholen.
        private static void Daten(HttpListenerRequest req, HttpListenerResponse res, string name)
        {
            var q = req.QueryString;
            object o;
            switch (name)
            {
                case "bestenliste": o = Bestenliste.Rangliste(q["zeitraum"], q["art"], q["waehrung"], Zahl(q["anzahl"], 5)); break;
                case "ruhmeshalle": o = Legacy.Rangliste(q["art"], Zahl(q["anzahl"], 5)); break;
                case "story": o = StreamStory.Objekt(); break;
                case "zeitkapsel": o = Zeitkapsel.Inhalt(); break;
                case "pixelwand": o = PixelWand.Objekt(); break;
                case "sitzung": o = Zentrale.Sitzung.Objekt(); break;
                default: Text(req, res, 404, Sprache.T("Nicht gefunden")); return;
            }
            Schreiben(req, res, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(Json.Text(o)));
        }

        // Eine Datei des Pakets; Pro-Seiten und gesperrte Designs nur mit Freigabe.
        private static void Datei(HttpListenerRequest req, HttpListenerResponse res, string pfad)
        {
            string rel = WebPaket.Normalisieren(pfad);
            if (rel == null) { Text(req, res, 400, Sprache.T("Ungültiger Pfad")); return; }
            byte[] b = WebPaket.Lesen(rel);
            if (b == null) { Text(req, res, 404, Sprache.T("Nicht gefunden")); return; }
            if (!Lizenz.DateiFrei(rel)) { Schreiben(req, res, 403, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(Sperrseite(rel))); return; }
            Schreiben(req, res, 200, Inhaltstyp(rel), b);
        }

        /// <summary>Die kleine Seite an Stelle einer Pro-Seite oder eines gesperrten Designs.</summary>
        public static string Sperrseite(string rel)
        {
            return "<!doctype html><html><head><meta charset=\"utf-8\"></head>"
                + "<body style=\"margin:0;font:28px/1.4 'Segoe UI',sans-serif;color:#fff\">"
                + "<div style=\"display:inline-block;margin:40px;padding:24px 32px;border-radius:16px;background:rgba(20,16,40,.88)\">"
                + "<b>" + WebUtility.HtmlEncode(Sprache.T("{0} ist Teil von {1} Pro", rel, Produkt.Name)) + "</b><br>"
                + WebUtility.HtmlEncode(Sprache.T("Lizenzschlüssel in {0} im Reiter „Lizenz“ eintragen, dann diese Quelle neu laden.", Produkt.Name))
                + "</div></body></html>";
        }

        /// <summary>Inhaltstyp nach der Endung; Medien wie in der Mediathek.</summary>
        private static string Inhaltstyp(string pfad)
        {
            string ext = Path.GetExtension(pfad ?? "").ToLowerInvariant();
            switch (ext)
            {
                case ".html": return "text/html; charset=utf-8";
                case ".css": return "text/css; charset=utf-8";
                case ".js": return "application/javascript; charset=utf-8";
                case ".json": return "application/json; charset=utf-8";
                case ".txt": return "text/plain; charset=utf-8";
                case ".svg": return "image/svg+xml";
                case ".ico": return "image/x-icon";
                case ".woff2": return "font/woff2";
                case ".woff": return "font/woff";
                case ".ttf": return "font/ttf";
            }
            return Medien.Typ(ext) ?? "application/octet-stream";
        }

        private static int Zahl(string s, int sonst)
        {
            int n;
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : sonst;
        }

        // Antworten; HEAD bekommt Kopf und Länge ohne Inhalt.
        private static void Schreiben(HttpListenerRequest req, HttpListenerResponse res, int code, string typ, byte[] b)
        {
            res.StatusCode = code; res.ContentType = typ; res.ContentLength64 = b.Length;
            if (req.HttpMethod != "HEAD") res.OutputStream.Write(b, 0, b.Length);
        }

        private static void Text(HttpListenerRequest req, HttpListenerResponse res, int code, string text)
        {
            Schreiben(req, res, code, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text));
        }
    }
}

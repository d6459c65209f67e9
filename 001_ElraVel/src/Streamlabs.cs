/*
 * Sets up the scenes and browser sources of the OBS plan in Streamlabs Desktop through its local
 * WebSocket JSON-RPC interface. Einrichten opens a Sitzung, which connects and then authenticates,
 * and reads the existing scenes and sources. It first updates the settings of matching browser
 * sources, then finds or creates each planned scene and adds any of its sources that are missing.
 * The tallies go into an Ergebnis. Each Rufe waits for the reply carrying its own id before
 * returning, so calls on one Sitzung have to be awaited one after another.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ElraVel
{
    /// <summary>
    /// Leitet einen OBS-Plan in Streamlabs Desktop ein (websocket-API).
    /// </summary>
    public static class Streamlabs
    {
        public const int StandardPort = 59650;

        public static string Adresse(int port)
        {
            return "ws://127.0.0.1:" + port + "/api/websocket";
        }

        /// <summary>
        /// Einstellungen einer browser_source: die GlowCast-Adresse
        /// samt Breite und Höhe.
        /// </summary>
        public static Dictionary<string, object> Einstellungen(ObsQuelle q, string basis,
            int breite, int hoehe)
        {
            // The plan's browser settings come first, and width and height are then set on top of
            // them, replacing any values already there.
            var einst = ObsPlan.BrowserEinstellungen(q, basis);
            einst["width"] = breite;
            einst["height"] = hoehe;
            return einst;
        }

        /// <summary>
        /// Die Szenen und Browserquellen des Plans in Streamlabs einrichten.
        /// Wirft <see cref="StreamlabsFehler"/> mit einem verständlichen Grund.
        /// </summary>
        public static async Task<Ergebnis> Einrichten(int port, string token,
            string basis, int breite, int hoehe)
        {
            var e = new Ergebnis();
            using (var sitzung = await Sitzung.Oeffnen(port, token))
            {
                // If a reply is not an array, Liste yields an empty list, and every planned scene
                // is then treated as missing and created.
                var szenen = Liste(await sitzung.Rufe("ScenesService", "getScenes", null));
                var quellen = Liste(await sitzung.Rufe("SourcesService", "getSources", null));

                var ressourcen = new Dictionary<ObsQuelle, string>();
                var quellenId = new Dictionary<ObsQuelle, string>();

                // Browser-Quellen aktualisieren
                foreach (var q in ObsPlan.Quellen)
                {
                    // The first entry whose name the plan source accepts is used. An entry without
                    // a "type" counts as a browser_source, while a same-named source of another
                    // type is passed over.
                    var d = quellen.FirstOrDefault(x =>
                        q.Hat(Feld(x, "name")) && (Feld(x, "type") ?? "browser_source") == "browser_source");
                    // Plan sources not found here are not created in this loop; the scene loop
                    // below creates them with createAndAddSource.
                    if (d == null) continue;
                    ressourcen[q] = Ressource(d, "Source");
                    // The ids recorded here let the scene loop re-attach an existing source with
                    // addSource instead of creating a duplicate.
                    quellenId[q] = Feld(d, "sourceId", "id");
                    var einst = Einstellungen(q, basis, breite, hoehe);
                    await sitzung.Rufe(ressourcen[q], "updateSettings", new object[] { einst });
                    e.Aktualisiert++;
                }

                // Szenen und ihre Quellen anlegen
                foreach (var sz in ObsPlan.Szenen)
                {
                    var d = szenen.FirstOrDefault(x => sz.Hat(Feld(x, "name")));
                    if (d == null)
                    {
                        var neu = await sitzung.Rufe("ScenesService", "createScene",
                            new object[] { sz.Name });
                        // createScene must return an object, because its id is needed to build the
                        // scene's resource name.
                        d = neu as Dictionary<string, object>;
                        if (d == null)
                            throw new StreamlabsFehler(Sprache.T("Streamlabs hat die Szene „{0}“ nicht angelegt.", sz.Name));
                        e.Szenen++;
                    }
                    string szenenRessource = Ressource(d, "Scene");
                    var vorhandene = Liste(await sitzung.Rufe(szenenRessource, "getItems", null));
                    foreach (var q in sz.Quellen)
                    {
                        // A source counts as already present if an item's name matches it or the
                        // item's sourceId equals the id known for it.
                        bool schon = vorhandene.Any(x => q.Hat(Feld(x, "name"))
                            || (quellenId.TryGetValue(q, out string qid) && Feld(x, "sourceId") == qid));
                        if (schon) continue;
                        if (quellenId.ContainsKey(q))
                        {
                            // schon vorhanden (ggf. in einer anderen Szene):
                            // wieder hinzufügen heißt hier, sie erneut einzuhängen
                            await sitzung.Rufe(szenenRessource, "addSource",
                                new object[] { quellenId[q] });
                        }
                        else
                        {
                            var neu = await sitzung.Rufe(szenenRessource, "createAndAddSource",
                                new object[] { q.Name, "browser_source",
                                    Einstellungen(q, basis, breite, hoehe) });
                            var d2 = neu as Dictionary<string, object>;
                            // If the reply carries no sourceId, the source stays unknown, and a
                            // later scene listing the same source would create another one instead
                            // of calling addSource.
                            string sid = Feld(d2, "sourceId");
                            if (!string.IsNullOrEmpty(sid))
                            {
                                quellenId[q] = sid;
                                // neue Quelle im gerade genutzten Namensraum merken
                                ressourcen[q] = "Source[\"" + sid + "\"]";
                            }
                        }
                        // Both re-attached and newly created sources are counted.
                        e.Quellen++;
                    }
                }
            }
            return e;
        }

        /// <summary>
        /// Accepts object[] or ArrayList and keeps only the dictionary elements. Null or any other
        /// value gives an empty list.
        /// </summary>
        static List<Dictionary<string, object>> Liste(object o)
        {
            var r = new List<Dictionary<string, object>>();
            var arr = o as object[];
            if (arr == null && o is ArrayList) arr = ((ArrayList)o).ToArray();
            if (arr != null)
                foreach (var x in arr)
                    if (x is Dictionary<string, object> d) r.Add(d);
            return r;
        }

        /// <summary>
        /// Tries the keys in order and returns the first non-null value as text. For example,
        /// Feld(d, "sourceId", "id") on a dictionary holding only id "x" returns "x". It returns
        /// null when d is null or no key has a value.
        /// </summary>
        static string Feld(Dictionary<string, object> d, params string[] namen)
        {
            foreach (var n in namen)
            {
                object v;
                if (d != null && d.TryGetValue(n, out v) && v != null)
                    return Convert.ToString(v);
            }
            return null;
        }

        /// <summary>
        /// A resourceId in the reply is preferred. Otherwise the name is built from the id, so a
        /// scene {id: "abc"} becomes Scene["abc"], and a source uses sourceId before id.
        /// </summary>
        static string Ressource(Dictionary<string, object> d, string art)
        {
            string rid = Feld(d, "resourceId");
            if (!string.IsNullOrEmpty(rid)) return rid;
            string id = Feld(d, (art == "Scene" ? "id" : "sourceId"), "id");
            return art + "[\"" + id + "\"]";
        }

        // ---------------------------------------------------------------- Sitzung

        /// <summary>
        /// Streamlabs spricht WebSocket, jede Nachricht eine JSON-Zeile. Eine
        /// Anfrage wird abgearbeitet, bevor die nächste dran ist.
        /// </summary>
        public class Sitzung : IDisposable
        {
            /// <summary>
            /// The 16 MiB JSON limit equals the byte limit applied to a received message in
            /// NaechsteZeile.
            /// </summary>
            readonly JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = 16777216 };
            readonly ClientWebSocket ws = new ClientWebSocket();
            readonly StringBuilder rest = new StringBuilder();
            /// <summary>
            /// Holds lines from a received message that have not been read yet; the next
            /// NaechsteZeile hands them out before receiving again.
            /// </summary>
            readonly Queue<string> zeilen = new Queue<string>();
            /// <summary>
            /// Raised by one per request, so that each reply can be matched to its request.
            /// </summary>
            int id;
            readonly int zeitMs;

            Sitzung(int zeitMs) { this.zeitMs = zeitMs; }

            public static async Task<Sitzung> Oeffnen(int port, string token, int zeitMs = 8000)
            {
                var s = new Sitzung(zeitMs);
                try
                {
                    // The connection attempt is cancelled after zeitMs, 8000 ms by default.
                    using (var cts = new CancellationTokenSource(zeitMs))
                        await s.ws.ConnectAsync(new Uri(Streamlabs.Adresse(port)), cts.Token);
                }
                catch (Exception)
                {
                    // Any failure to connect is replaced by a readable StreamlabsFehler after the
                    // socket is released.
                    s.Dispose();
                    throw new StreamlabsFehler(Sprache.T("Streamlabs Desktop nicht erreichbar – läuft es und ist die Fernsteuerung aktiv?"));
                }
                try
                {
                    // A null token is sent as an empty string. As the only params element, it
                    // becomes args = [token].
                    await s.Rufe("TcpServerService", "auth", token ?? "");
                }
                catch (StreamlabsFehler)
                {
                    s.Dispose();
                    // Only a StreamlabsFehler here, such as an error reply or a dropped
                    // connection, is reported as a rejected token; a timeout passes through
                    // unchanged.
                    throw new StreamlabsFehler(Sprache.T("Streamlabs hat den Token abgelehnt. Bitte den Token aus Streamlabs neu kopieren."));
                }
                return s;
            }

            public async Task<object> Rufe(string resource, string methode, params object[] args)
            {
                int nr = ++id;
                var anfrage = new Dictionary<string, object>
                {
                    { "jsonrpc", "2.0" },
                    { "id", nr },
                    { "method", methode },
                    { "params", new Dictionary<string, object>
                        {
                            { "resource", resource },
                            { "args", args ?? new object[0] }
                        }
                    }
                };
                // Each request is sent as a single text message ending in a newline.
                var daten = Encoding.UTF8.GetBytes(js.Serialize(anfrage) + "\n");
                // One timeout covers both sending and waiting for the matching reply, including
                // any messages skipped along the way.
                using (var cts = new CancellationTokenSource(zeitMs))
                {
                    await ws.SendAsync(new ArraySegment<byte>(daten),
                        WebSocketMessageType.Text, true, cts.Token);
                    while (true)
                    {
                        string zeile = await NaechsteZeile(cts.Token);
                        var nachricht = js.DeserializeObject(zeile) as Dictionary<string, object>;
                        // Messages without an id, and replies to other ids such as a late answer
                        // to an earlier request, are skipped.
                        if (nachricht == null || !nachricht.ContainsKey("id")) continue;
                        var antwortId = Json.Zahl(nachricht["id"]);
                        // The id is read as a number and compared with nr; a missing or
                        // non-numeric id skips the message.
                        if (antwortId == null || (double)antwortId != nr) continue;
                        object e;
                        if (nachricht.TryGetValue("error", out e) && e != null)
                        {
                            var em = e as Dictionary<string, object>;
                            object msg = null;
                            if (em != null) em.TryGetValue("message", out msg);
                            // Uses the error's "message" if it has one, and otherwise the text of
                            // the whole error value.
                            throw new StreamlabsFehler(Convert.ToString(msg ?? e));
                        }
                        object erg;
                        // A missing result gives null, which Liste turns into an empty list.
                        nachricht.TryGetValue("result", out erg);
                        return erg;
                    }
                }
            }

            async Task<string> NaechsteZeile(CancellationToken ct)
            {
                // Fragments are received into a 64 KiB buffer and collected until EndOfMessage is
                // set.
                var puffer = new byte[65536];
                while (zeilen.Count == 0)
                {
                    var bytes = new List<byte>();
                    WebSocketReceiveResult antwort;
                    do
                    {
                        antwort = await ws.ReceiveAsync(new ArraySegment<byte>(puffer), ct);
                        if (antwort.MessageType == WebSocketMessageType.Close)
                            throw new StreamlabsFehler(Sprache.T("Streamlabs hat die Verbindung getrennt."));
                        bytes.AddRange(puffer.Take(antwort.Count));
                        // Stops collecting once a single message grows past 16 MiB.
                        if (bytes.Count > 16 * 1024 * 1024)
                            throw new StreamlabsFehler(Sprache.T("Antwort von Streamlabs zu groß."));
                    } while (!antwort.EndOfMessage);
                    rest.Append(Encoding.UTF8.GetString(bytes.ToArray()));
                    string gesamt = rest.ToString();
                    rest.Clear();
                    // One message may contain several JSON lines. Each line is trimmed and blank
                    // lines are dropped.
                    foreach (var zeile in gesamt.Split('\n'))
                    {
                        string v = zeile.Trim();
                        if (v.Length > 0) zeilen.Enqueue(v);
                    }
                }
                return zeilen.Dequeue();
            }

            /// <summary>
            /// The socket is closed only if it is still open, waiting at most one second. Errors
            /// are ignored so that ws.Dispose is always reached.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    if (ws.State == WebSocketState.Open)
                        ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "",
                            CancellationToken.None).Wait(1000);
                }
                catch (Exception) { }
                ws.Dispose();
            }
        }

        /// <summary>
        /// Szenen counts created scenes, Quellen counts sources added to scenes, and Aktualisiert
        /// counts browser sources whose settings were updated.
        /// </summary>
        public class Ergebnis
        {
            public int Szenen;
            public int Quellen;
            public int Aktualisiert;
        }
    }
}

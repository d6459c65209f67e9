/*
 * Connects to OBS Studio over a WebSocket, performs the obs-websocket v5 handshake and then
 * carries requests and events over that one socket. Laufen opens the socket, reads Hello, sends
 * Identify with an optional authentication string and waits for Identified. Only then does it
 * publish the socket in ws, set bereit and loop over incoming messages. Anfrage, callable from
 * other threads, registers a TaskCompletionSource in offen under a fresh requestId and sends the
 * request, and Verarbeiten completes it when the matching response arrives. When the loop ends for
 * any reason, the finally block clears ws and bereit and fails every still-pending request.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ElraVel
{
    /// <summary>
    /// OBS Studio über den eingebauten obs-websocket (v5, ab OBS 28).
    /// Authentifizierung: sha256(sha256(pw+salt)+challenge).
    /// </summary>
    public class ObsVerbindung : Anbindung
    {
        /// <summary>Dauer-Ereignisse, die beim Identify abonniert werden.</summary>
        public const int Abo = (1 << 0) + (1 << 2) + (1 << 3) + (1 << 6) + (1 << 10);
        /// <summary>
        /// This bit lies outside Abo, so it only takes effect when combined in through zusatzAbo.
        /// </summary>
        public const int AboPegel = 1 << 16;
        public const int RpcVersion = 1;

        /// <summary>
        /// These extra subscription bits are ORed with Abo on Identify and Reidentify. The field is
        /// volatile because callers set it while Laufen reads it.
        /// </summary>
        private volatile int zusatzAbo;
        private ClientWebSocket ws;
        private volatile bool bereit;
        /// <summary>
        /// This counter is incremented with Interlocked, so concurrent Anfrage calls still get
        /// distinct request ids.
        /// </summary>
        private long naechsteId;

        public string Host = "localhost";
        public int Port = 4455;
        public string Passwort = "";

        /// <summary>
        /// Holds pending requests keyed by requestId. The response, timeout, send failure or
        /// disconnect each remove the entry with TryRemove, so only whichever comes first completes
        /// it.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<Dictionary<string, object>>> offen
            = new ConcurrentDictionary<string, TaskCompletionSource<Dictionary<string, object>>>();

        public string ObsVersion { get; private set; }
        public string WebsocketVersion { get; private set; }
        public bool Bereit { get { return bereit; } }

        public ObsVerbindung() { Name = "OBS"; }

        public event Action<string, Dictionary<string, object>> EreignisEmpfangen;
        public event Action Identifiziert;
        public event Action Getrennt;

        public string Url
        {
            get
            {
                string h = string.IsNullOrWhiteSpace(Host) ? "localhost" : Host.Trim();
                if (h.Contains(":") && !h.StartsWith("[")) h = "[" + h + "]"; // IPv6
                return "ws://" + h + ":" + Port + "/";
            }
        }

        /// <summary>OBS-Authentifizierung (Protokoll-Doku): Base64(sha256(Base64(sha256(pw+salt)) + challenge)).</summary>
        public static string Sha256Base64(string s)
        {
            // Hashes the UTF-8 bytes and Base64-encodes the 32-byte digest, which always gives a
            // 44-character string.
            using (var h = SHA256.Create()) return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(s)));
        }

        public static string Authentifizierung(string passwort, string salt, string challenge)
        {
            // The inner hash turns password and salt into the secret, and the outer hash binds
            // that secret to this connection's challenge; the concatenation order matters.
            return Sha256Base64(Sha256Base64(passwort + salt) + challenge);
        }

        protected override async Task Laufen(CancellationToken tok)
        {
            using (var w = new ClientWebSocket())
            {
                w.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                // A cancellation while tok is not cancelled counts as a connect timeout and
                // becomes IOException, as do socket errors, while a malformed host becomes
                // EndgueltigException.
                try { await Verbinden(w, Url, tok).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!tok.IsCancellationRequested)
                { throw new IOException(Sprache.T("OBS antwortet nicht ({0})", Host + ":" + Port)); }
                catch (WebSocketException) { throw new IOException(Sprache.T("OBS nicht erreichbar – läuft OBS und ist der WebSocket-Server aktiviert?")); }
                catch (UriFormatException) { throw new EndgueltigException(Sprache.T("Ungültiger Host „{0}“", Host)); }

                // Hello (op 0)
                string t0 = await MitZeit(Empfangen(w, tok), 10000, tok).ConfigureAwait(false);
                // A null text is treated as the server having closed the socket.
                if (t0 == null) throw new IOException(Sprache.T("OBS hat die Verbindung sofort beendet"));
                var hello = Json.Objekt(t0);
                if (hello == null || Json.Zahl(Json.Hole(hello, "op")) != 0)
                    throw new IOException(Sprache.T("Unerwartete Antwort (kein obs-websocket v5?)"));
                ObsVersion = Json.Str(hello, "d.obsStudioVersion");
                WebsocketVersion = Json.Str(hello, "d.obsWebSocketVersion");
                // A missing rpcVersion counts as 0 and is rejected like an old version.
                double rpc = Json.Zahl(Json.Hole(hello, "d.rpcVersion")) ?? 0;
                if (rpc < 1) throw new EndgueltigException(Sprache.T("OBS-WebSocket zu alt (RPC {0}) – bitte OBS 28 oder neuer verwenden", rpc));

                // zusatzAbo is read here, so a subscription set before connecting is already
                // included.
                var identify = new Dictionary<string, object> { { "rpcVersion", RpcVersion }, { "eventSubscriptions", Abo | zusatzAbo } };
                var auth = Json.Hole(hello, "d.authentication") as Dictionary<string, object>;
                if (auth != null)
                {
                    if (string.IsNullOrEmpty(Passwort))
                        throw new EndgueltigException(Sprache.T("OBS verlangt ein Passwort – bitte im Reiter „OBS“ eintragen"));
                    // A missing salt or challenge falls back to an empty string.
                    identify["authentication"] = Authentifizierung(Passwort, Json.Str(auth, "salt") ?? "", Json.Str(auth, "challenge") ?? "");
                }
                await Senden(w, Json.Text(new Dictionary<string, object> { { "op", 1 }, { "d", identify } }), tok).ConfigureAwait(false);

                // Identified (op 2)
                string t2 = await MitZeit(Empfangen(w, tok), 10000, tok).ConfigureAwait(false);
                // If the server closes instead of confirming, its close code is translated, for
                // example 4009 into the wrong-password message.
                if (t2 == null) throw Schliessgrund(w);
                var ident = Json.Objekt(t2);
                if (ident == null || (Json.Zahl(Json.Hole(ident, "op")) ?? -1) != 2)
                    throw new IOException(Sprache.T("Identify nicht bestätigt"));

                // ws is assigned only after Identified, so Anfrage and ZusatzAboSetzen cannot send
                // before the handshake is complete.
                ws = w;
                bereit = true;
                Melde(Zustand.Verbunden, "verbunden · OBS {0} · WebSocket {1}", ObsVersion ?? "?", WebsocketVersion ?? "?");
                Protokoll.Schreibe("OBS: verbunden (" + Host + ":" + Port + ", OBS " + ObsVersion + ")");
                var h = Identifiziert;
                // The handler runs on the thread pool so it cannot hold up the receive loop, and
                // its exceptions are only logged.
                if (h != null) ThreadPool.QueueUserWorkItem(_ => { try { h(); } catch (Exception ex) { Protokoll.Schreibe("OBS: " + Kurz(ex)); } });

                try
                {
                    while (!tok.IsCancellationRequested)
                    {
                        string text;
                        try { text = await Empfangen(w, tok).ConfigureAwait(false); }
                        catch (WebSocketException) { throw new IOException(Sprache.T("Verbindung zu OBS unterbrochen")); }
                        if (text == null) throw Schliessgrund(w);
                        Verarbeiten(text);
                    }
                }
                finally
                {
                    // Clearing bereit and ws first stops new requests before the pending ones are
                    // failed with NichtVerbunden.
                    bereit = false;
                    ws = null;
                    foreach (var kv in offen)
                        if (offen.TryRemove(kv.Key, out var tcs))
                            tcs.TrySetException(new ObsFehler(ObsFehler.NichtVerbunden, Sprache.T("Verbindung zu OBS getrennt")));
                    var getrennt = Getrennt;
                    if (getrennt != null) { try { getrennt(); } catch (Exception) { } }
                    // A normal close is sent only if the socket is still open, waiting at most one
                    // second.
                    try { if (w.State == WebSocketState.Open) w.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(1000); }
                    catch (Exception) { }
                }
            }
        }

        private static async Task<string> MitZeit(Task<string> t, int ms, CancellationToken tok)
        {
            // If tok is cancelled, the delay task finishes first, so cancellation also surfaces
            // here as IOException.
            var fertig = await Task.WhenAny(t, Task.Delay(ms, tok)).ConfigureAwait(false);
            if (fertig != t) throw new IOException(Sprache.T("OBS antwortet nicht"));
            return await t.ConfigureAwait(false);
        }

        private static Exception Schliessgrund(ClientWebSocket w)
        {
            // A missing close status gives 0, which is grouped with the normal closures 1000 and
            // 1001.
            int code = (int)(w.CloseStatus ?? 0);
            switch (code)
            {
                case 4009: return new EndgueltigException(Sprache.T("Passwort falsch – in OBS unter Werkzeuge → WebSocket-Servereinstellungen → „Verbindungsinformationen anzeigen“ prüfen"));
                case 4010: return new EndgueltigException(Sprache.T("OBS-WebSocket-Version passt nicht (RPC)"));
                case 4011: return new EndgueltigException(Sprache.T("OBS hat die Sitzung beendet"));
                case 0: case 1000: case 1001: return new IOException(Sprache.T("OBS wurde beendet oder hat getrennt"));
                // An unlisted code without a description yields just the number, for example "Code
                // 1006".
                default: return new IOException(Sprache.T("OBS hat getrennt (Code {0})", code + (string.IsNullOrEmpty(w.CloseStatusDescription) ? "" : ": " + w.CloseStatusDescription)));
            }
        }

        private void Verarbeiten(string text)
        {
            Dictionary<string, object> m;
            // Unparsable messages, non-objects and messages without an object "d" are dropped
            // silently.
            try { m = Json.Objekt(text); } catch (Exception) { return; }
            if (m == null) return;
            double op = Json.Zahl(Json.Hole(m, "op")) ?? -1;
            var d = Json.Hole(m, "d") as Dictionary<string, object>;
            if (d == null) return;

            if (op == 7) // RequestResponse
            {
                string id = Json.Str(d, "requestId");
                if (id == null || !offen.TryRemove(id, out var tcs)) return;
                // Only a boolean true counts as success; a missing or non-bool result is treated
                // as a failure.
                bool ok = Json.Hole(d, "requestStatus.result") is bool && (bool)Json.Hole(d, "requestStatus.result");
                // A missing responseData becomes an empty dictionary, so successful callers never
                // receive null.
                if (ok) tcs.TrySetResult(Json.Hole(d, "responseData") as Dictionary<string, object> ?? new Dictionary<string, object>());
                else
                {
                    int code = (int)(Json.Zahl(Json.Hole(d, "requestStatus.code")) ?? 0);
                    string msg = Json.Str(d, "requestStatus.comment");
                    // The message is prefixed with requestType, and a missing comment falls back
                    // to the localized "Fehler {code}".
                    tcs.TrySetException(new ObsFehler(code, Json.Str(d, "requestType") + ": " + (msg ?? Sprache.T("Fehler {0}", code))));
                }
            }
            else if (op == 5) // Event
            {
                string typ = Json.Str(d, "eventType");
                // A missing eventData becomes an empty dictionary, and handler exceptions are
                // logged so the receive loop continues.
                var daten = Json.Hole(d, "eventData") as Dictionary<string, object> ?? new Dictionary<string, object>();
                var h = EreignisEmpfangen;
                if (typ != null && h != null)
                {
                    try { h(typ, daten); } catch (Exception ex) { Protokoll.Schreibe("OBS-Ereignis " + typ + ": " + ex.Message); }
                }
            }
        }

        /// <summary>Weiteres Ereignis-Abo setzen – setzt per Reidentify alle Abos neu (Eigen-Abo immer dabei).</summary>
        public async Task ZusatzAboSetzen(int abo)
        {
            if (zusatzAbo == abo) return; // schon gesetzt
            // The value is stored even while disconnected, so the next Identify in Laufen uses it.
            zusatzAbo = abo;
            var w = ws;
            if (w != null && bereit)
            {
                try
                {
                    // Op 3 sends Abo | abo, which replaces all subscriptions at once; a send
                    // failure is only logged.
                    await Senden(w, Json.Text(new Dictionary<string, object>
                    {
                        { "op", 3 },
                        { "d", new Dictionary<string, object> { { "eventSubscriptions", Abo | abo } } }
                    }), CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex) { Protokoll.Schreibe("OBS: Reidentify – " + Kurz(ex)); }
            }
        }

        public Task<Dictionary<string, object>> Anfrage(string typ, Dictionary<string, object> daten)
        {
            return Anfrage(typ, daten, 8000);
        }

        public Task<Dictionary<string, object>> Anfrage(string typ)
        {
            return Anfrage(typ, null, 8000);
        }

        public async Task<Dictionary<string, object>> Anfrage(string typ, Dictionary<string, object> daten, int zeitMs)
        {
            var w = ws;
            if (w == null || !bereit) throw new ObsFehler(ObsFehler.NichtVerbunden, Sprache.T("Nicht mit OBS verbunden"));
            // Ids run "gc-1", "gc-2" and so on, formatted with invariant culture.
            string id = "gc-" + Interlocked.Increment(ref naechsteId).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Asynchronous continuations keep a caller's code from running inline on the receive
            // loop when Verarbeiten completes the task.
            var tcs = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The entry is registered before sending, so even an immediate response finds it.
            offen[id] = tcs;
            var msg = new Dictionary<string, object> { { "requestType", typ }, { "requestId", id } };
            if (daten != null) msg["requestData"] = daten;
            try { await Senden(w, Json.Text(new Dictionary<string, object> { { "op", 6 }, { "d", msg } }), CancellationToken.None).ConfigureAwait(false); }
            catch (Exception) { offen.TryRemove(id, out _); throw new ObsFehler(ObsFehler.NichtVerbunden, Sprache.T("Senden an OBS fehlgeschlagen")); }
            var fertig = await Task.WhenAny(tcs.Task, Task.Delay(zeitMs)).ConfigureAwait(false);
            // On timeout the entry is removed, so a late response is ignored by Verarbeiten.
            if (fertig != tcs.Task) { offen.TryRemove(id, out _); throw new ObsFehler(ObsFehler.Zeitueberschreitung, Sprache.T("OBS antwortet nicht ({0})", typ)); }
            // Awaiting rethrows the ObsFehler set by Verarbeiten or by the disconnect cleanup.
            return await tcs.Task.ConfigureAwait(false);
        }
    }
}

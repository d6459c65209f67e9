/*
 * Receives StreamElements tips over a socket.io WebSocket and reports each one through
 * SpendeHilfe.Melden. Laufen connects, answers the open packet by starting a ping loop, sends the
 * JWT once the namespace opens, and then reads packets until the link closes, the token is refused
 * or tok is cancelled. Framing, ping and event decoding are shared with StreamlabsSpenden, and
 * Verarbeiten filters the decoded events down to tips. A missing or refused token ends with
 * EndgueltigException, while any other failure is a plain Exception.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace ElraVel
{
    // StreamElements – Tips über die Echtzeit-Schnittstelle von StreamElements.
    //
    // socket.io wie bei Streamlabs (Rahmen und Ping siehe StreamlabsSpenden); nach „40“
    // meldet sich der Client mit „authenticate“ und dem JWT an, der Dienst antwortet mit
    // „authenticated“ oder „unauthorized“. Tips kommen als „event“ mit type „tip“.
    public class StreamElementsSpenden : Anbindung
    {
        public static string Adresse = "wss://realtime.streamelements.com/socket.io/";

        /// <summary>„JWT Token“ aus dem Konto bei StreamElements.</summary>
        public string Token;

        public StreamElementsSpenden() { Name = "StreamElements"; }

        protected override async Task Laufen(CancellationToken tok)
        {
            string token = (Token ?? "").Trim();
            if (token.Length == 0) throw new EndgueltigException(Sprache.T("Token fehlt"));
            var ws = new ClientWebSocket();
            try
            {
                // EIO=3 selects Engine.IO protocol 3, whose text packets are handled below: 0
                // open, 1 close, 2 ping, 40 and 41 namespace open and close, 42 event.
                try { await Verbinden(ws, Adresse + "?cluster=main&EIO=3&transport=websocket", tok); }
                catch (WebSocketException ex) when (StreamlabsSpenden.Abgewiesen(ex))
                { throw new EndgueltigException(Sprache.T("StreamElements hat den Token abgelehnt")); }

                // puls is cancelled in the finally, so the ping loop that Puls starts ends with
                // this connection, whatever ends the read loop.
                using (var puls = CancellationTokenSource.CreateLinkedTokenSource(tok))
                {
                    try
                    {
                        // Until the open packet arrives, each receive may wait 60 seconds; after
                        // that, the deadline is the one Puls returns for that packet.
                        int frist = 60000;
                        while (true)
                        {
                            string roh;
                            using (var z = CancellationTokenSource.CreateLinkedTokenSource(tok))
                            { z.CancelAfter(frist); roh = await Empfangen(ws, z.Token); }
                            if (roh == null) throw new Exception(Sprache.T("Verbindung geschlossen"));

                            if (roh.StartsWith("0{"))
                            {
                                CancellationToken t = puls.Token;
                                frist = StreamlabsSpenden.Puls(roh, () => Senden(ws, "2", t), t);
                                continue;
                            }
                            // The token is sent only once the namespace is open.
                            if (roh == "40")
                            {
                                await Senden(ws, "42" + Json.Text(new object[] { "authenticate",
                                    new Dictionary<string, object> { { "method", "jwt" }, { "token", token } } }), tok);
                                continue;
                            }
                            // A closed namespace or engine ends the session as an ordinary error,
                            // not as a refusal.
                            if (roh == "41" || roh == "1") throw new Exception(Sprache.T("getrennt"));
                            switch (StreamlabsSpenden.SocketEreignis(roh, out object daten))
                            {
                                case "authenticated": Status(Zustand.Verbunden, "verbunden"); break;
                                case "unauthorized":
                                    throw new EndgueltigException(Sprache.T("StreamElements hat den Token abgelehnt"));
                                case "event": Verarbeiten(daten as Dictionary<string, object>); break;
                            }
                        }
                    }
                    finally { puls.Cancel(); }
                }
            }
            finally { ws.Dispose(); }
        }

        private void Verarbeiten(Dictionary<string, object> e)
        {
            // Follows, subs, cheers and the like also arrive here; only tips are taken.
            if (e == null || Json.Str(e, "type") != "tip") return;
            Nachrichten++;
            SpendeHilfe.Melden(Json.Str(e, "data.username"), SpendeHilfe.Betrag(Json.Hole(e, "data.amount")),
                Json.Str(e, "data.currency"), Json.Str(e, "data.message"), Name);
        }
    }
}

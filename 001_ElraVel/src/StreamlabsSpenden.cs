using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace ElraVel
{
    // Streamlabs – Spenden über die Socket API von Streamlabs.
    //
    // Die Verbindung ist socket.io (Engine.IO 3) über eine Websocket: der Dienst
    // schickt „0{…}“ mit Ping-Abstand, „40“ für den angenommenen Token und danach
    // Ereignisse als „42["event",{…}]“. Der Client hält die Verbindung mit „2“ am Leben.
    public class StreamlabsSpenden : Anbindung
    {
        public static string Adresse = "wss://sockets.streamlabs.com/socket.io/";

        /// <summary>„Your Socket API Token“ aus den API-Einstellungen von Streamlabs.</summary>
        public string Token;

        public StreamlabsSpenden() { Name = "Streamlabs"; }

        protected override async Task Laufen(CancellationToken tok)
        {
            string token = (Token ?? "").Trim();
            if (token.Length == 0) throw new EndgueltigException(Sprache.T("Token fehlt"));
            var ws = new ClientWebSocket();
            try
            {
                try { await Verbinden(ws, Adresse + "?token=" + Uri.EscapeDataString(token) + "&EIO=3&transport=websocket", tok); }
                catch (WebSocketException ex) when (Abgewiesen(ex))
                { throw new EndgueltigException(Sprache.T("Streamlabs hat den Token abgelehnt")); }

                using (var puls = CancellationTokenSource.CreateLinkedTokenSource(tok))
                {
                    try
                    {
                        // Until the open packet names the ping interval, a minute of silence is
                        // allowed.
                        int frist = 60000;
                        while (true)
                        {
                            string roh;
                            // A receive that outlasts the deadline ends in an
                            // OperationCanceledException, which the frame reports as a timeout.
                            using (var z = CancellationTokenSource.CreateLinkedTokenSource(tok))
                            { z.CancelAfter(frist); roh = await Empfangen(ws, z.Token); }
                            if (roh == null) throw new Exception(Sprache.T("Verbindung geschlossen"));

                            if (roh.StartsWith("0{"))
                            {
                                CancellationToken t = puls.Token;
                                frist = Puls(roh, () => Senden(ws, "2", t), t);
                            }
                            else if (roh == "40") Status(Zustand.Verbunden, "verbunden");
                            // An error packet for the namespace is the refusal of the token.
                            else if (roh.StartsWith("44"))
                                throw new EndgueltigException(Sprache.T("Streamlabs hat den Token abgelehnt"));
                            else if (roh == "41" || roh == "1") throw new Exception(Sprache.T("getrennt"));
                            else if (SocketEreignis(roh, out object daten) == "event")
                                Verarbeiten(daten as Dictionary<string, object>);
                        }
                    }
                    finally { puls.Cancel(); }
                }
            }
            finally { ws.Dispose(); }
        }

        private void Verarbeiten(Dictionary<string, object> e)
        {
            // Follows, subs, merch and the like also arrive here; only donations are taken.
            if (e == null || Json.Str(e, "type") != "donation") return;
            foreach (object o in Json.Hole(e, "message") as IList ?? new ArrayList())
            {
                var s = o as Dictionary<string, object>;
                if (s == null) continue;
                Nachrichten++;
                SpendeHilfe.Melden(Json.Str(s, "name"), SpendeHilfe.Betrag(Json.Hole(s, "amount")),
                    Json.Str(s, "currency"), Json.Str(s, "message"), Name);
            }
        }

        // ----- socket.io, auch für StreamElements -----

        /// <summary>
        /// Ereignis-Rahmen „42["name",daten]“ → Name des Ereignisses (und seine Daten);
        /// null für jeden anderen Rahmen.
        /// </summary>
        public static string SocketEreignis(string roh, out object daten)
        {
            daten = null;
            // Only events on the default namespace without an ack number are read.
            if (roh == null || !roh.StartsWith("42[")) return null;
            IList teile;
            try { teile = Json.Wert(roh.Substring(2)) as IList; }
            catch (Exception) { return null; }
            if (teile == null || teile.Count == 0 || !(teile[0] is string name)) return null;
            if (teile.Count > 1) daten = teile[1];
            return name;
        }

        /// <summary>
        /// Startet zum Open-Rahmen „0{…}“ den Ping im Takt von pingInterval und gibt zurück,
        /// wie lange ein Empfang höchstens warten darf.
        /// </summary>
        internal static int Puls(string offen, Func<Task> ping, CancellationToken t)
        {
            Dictionary<string, object> o = null;
            try { o = Json.Objekt(offen.Substring(1)); } catch (Exception) { }
            int abstand = (int)(Json.Zahl(Json.Hole(o, "pingInterval")) ?? 25000);
            int frist = (int)(Json.Zahl(Json.Hole(o, "pingTimeout")) ?? 20000);
            // Cancelling t ends the loop through Task.Delay; a failed send ends it as well, and
            // the receive deadline then reports the dead connection.
            _ = Task.Run(async () =>
            {
                while (!t.IsCancellationRequested)
                {
                    await Task.Delay(abstand, t);
                    await ping();
                }
            });
            // Each ping is answered with "3", so some frame arrives within one interval.
            return abstand + frist;
        }

        /// <summary>Hat der Dienst schon den Verbindungsaufbau mit 401/403 abgewiesen?</summary>
        internal static bool Abgewiesen(WebSocketException ex)
        {
            var antwort = (ex.InnerException as WebException)?.Response as HttpWebResponse;
            return antwort != null && (antwort.StatusCode == HttpStatusCode.Unauthorized
                || antwort.StatusCode == HttpStatusCode.Forbidden);
        }
    }
}

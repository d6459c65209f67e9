using System;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ElraVel
{
    /// <summary>
    /// Gemeinsamer Rahmen für eine Verbindung zu einem Dienst (Ereignis-Abo, Chat,
    /// Spenden …). Der Rahmen hält die Verbindung am Leben: bei jedem Abbruch –
    /// Netzfehler, Dienstausfall, Zeitüberschreitung – baut er sie selbst neu auf,
    /// mit wachsender Pause (2, 4, 8 … bis 60 Sekunden); hielt eine Verbindung
    /// länger als zwei Minuten, beginnt die Pause wieder von vorn.
    ///
    /// Abgeleitete Klassen erledigen nur das Dienstspezifische:
    /// eine Verbindung aufbauen (Handshake, Abo anlegen …) und empfangene Daten verarbeiten.
    /// Jede kann Zustand und Statustext melden.
    /// </summary>
    public abstract class Anbindung
    {
        public Zustand Zustand { get; private set; }
        private Satz status = new Satz("aus");
        /// <summary>Statustext für die Oberfläche.</summary>
        public string StatusText { get { return status.ToString(); } }
        /// <summary>Vorlage des Statustextes.</summary>
        public string StatusVorlage { get { return status.Vorlage; } }
        /// <summary>Meldet jede Änderung von Zustand oder Statustext.</summary>
        public event Action Geaendert;
        /// <summary>Anzahl verarbeiteter Nachrichten seit dem Verbindungsaufbau – für die Anzeige.</summary>
        public int Nachrichten;
        public string Name { get; protected set; }
        private CancellationTokenSource abbruch;
        private Task lauf;

        protected abstract Task Laufen(CancellationToken tok);

        protected void Status(Zustand z, string vorlage, params object[] werte)
        { Status(z, new Satz(vorlage, werte)); }

        /// <summary>Zustand plus (übersetzbarer) Statustext – ein Satz je Zustand.</summary>
        protected void Status(Zustand z, Satz s)
        {
            // A repeat of the same state and the same text key triggers no event, so the UI is not
            // redrawn on every retry.
            if (z == Zustand && s.Schluessel == status.Schluessel) return;
            Zustand = z; status = s;
            // Errors in subscribers are swallowed so a failing UI handler cannot break the
            // connection loop.
            var h = Geaendert; if (h != null) { try { h(); } catch (Exception) { } }
        }

        public void Starten()
        {
            // A running loop is cancelled first, so at most one loop per connection lives on.
            Stoppen();
            abbruch = new CancellationTokenSource();
            var tok = abbruch.Token;
            Nachrichten = 0;
            Status(Zustand.Verbindet, "verbindet …");
            // The loop gets its own token copy; a later Stoppen setting abbruch to null does not
            // affect the old loop's token.
            lauf = Task.Run(() => Schleife(tok));
        }

        public void Stoppen()
        {
            if (abbruch != null) { abbruch.Cancel(); abbruch = null; }
            lauf = null;
            Status(Zustand.Aus, "aus");
        }

        /// <summary>Stoppt endgültig mit Klartext-Ursache (Dienst ausgefallen o. Ä.),
        /// ohne Rückbau-Meldung darüberzulegen.</summary>
        public void Aus(Satz grund)
        {
            Stoppen();
            // Stoppen always sets the "aus" text first; a given reason replaces it afterwards.
            if (grund != null) Status(Zustand.Aus, grund);
        }

        private async Task Schleife(CancellationToken tok)
        {
            int versuch = 0;
            while (!tok.IsCancellationRequested)
            {
                DateTime start = DateTime.UtcNow;
                string grund = null;
                // eine Bruchstelle, die kein erneutes Verbinden heilt
                // (z. B. Browserquelle nicht angelegt) – sonst endlose Neuversuche
                bool endgueltig = false;
                try { await Laufen(tok); }
                catch (OperationCanceledException)
                {
                    // A cancellation without our own token came from inside, such as a connect
                    // timeout, and counts as a timeout with a retry.
                    if (tok.IsCancellationRequested) break;   // gewollt gestoppt
                    grund = Sprache.T("Zeitüberschreitung");
                }
                catch (EndgueltigException ex) { grund = ex.Message; endgueltig = true; }
                catch (Exception ex) { grund = Kurz(ex); }
                // A stop during the error handling ends the loop without showing an error state.
                if (tok.IsCancellationRequested) break;

                if (endgueltig)
                {
                    Status(Zustand.Fehler, "{0}", grund);
                    Protokoll.Schreibe(Name + ": " + grund);
                    break;
                }

                // Eine Verbindung, die länger als zwei Minuten hielt, war „einwandfrei" –
                // danach beim Neuaufbau wieder nahe am Anfang anfangen.
                if ((DateTime.UtcNow - start).TotalMinutes > 2) versuch = 0;
                versuch++;
                // Pause is 2^attempt seconds, capped: 2, 4, 8, 16, 32, then 60 from attempt six
                // onward.
                int pause = (int)Math.Min(60, Math.Pow(2, Math.Min(versuch, 6)));
                Status(Zustand.Fehler, "{0} – neuer Versuch in {1} s", grund ?? Sprache.T("getrennt"), pause);
                Protokoll.Schreibe(Name + ": " + (grund ?? "getrennt") + ", Neuversuch in " + pause + " s");
                // Stopping during the pause ends the loop at once instead of waiting it out.
                try { await Task.Delay(pause * 1000, tok); } catch (OperationCanceledException) { break; }
                Status(Zustand.Verbindet, "verbindet …");
            }
        }

        // ----- Hilfen für die Dienste -----

        protected void Melde(Zustand z, string vorlage, params object[] werte) { Status(z, vorlage, werte); }

        public static string Kurz(Exception ex)
        {
            while (ex is AggregateException && ex.InnerException != null) ex = ex.InnerException;
            WebException we = ex as WebException;
            HttpWebResponse antwort = we != null ? we.Response as HttpWebResponse : null;
            // For HTTP errors only the status code is shown, e.g. "HTTP 401".
            if (antwort != null) return "HTTP " + (int)antwort.StatusCode;
            string msg = ex.Message;
            // For WebSocketException the inner message is left out; otherwise it is appended in
            // brackets.
            if (ex.InnerException != null && !(ex is WebSocketException))
                msg += " (" + ex.InnerException.Message + ")";
            // Longer texts are cut at 160 characters plus "…" so the status line stays short.
            return msg.Length > 160 ? msg.Substring(0, 160) + "…" : msg;
        }

        /// <summary>Eine vollständige (ggf. aus mehreren Fragmenten bestehende) Nachricht empfangen.</summary>
        protected static async Task<string> Empfangen(ClientWebSocket ws, CancellationToken tok)
        {
            var puffer = new ArraySegment<byte>(new byte[16 * 1024]);
            using (var ms = new MemoryStream())
            {
                while (true)
                {
                    WebSocketReceiveResult r = await ws.ReceiveAsync(puffer, tok);
                    // A close frame returns null; callers must treat null as the end of the
                    // connection.
                    if (r.MessageType == WebSocketMessageType.Close) return null;
                    ms.Write(puffer.Array, 0, r.Count);
                    // Obergrenze, damit eine einzelne Nachricht nicht unbegrenzt
                    // Speicher belegt.
                    if (ms.Length > 1024 * 1024) throw new IOException(Sprache.T("Nachricht zu groß"));
                    if (r.EndOfMessage) return Encoding.UTF8.GetString(ms.ToArray());
                }
            }
        }

        /// <summary>Textnachricht senden – über eine Sperre, damit parallele Aufrufe sich nicht vermischen.</summary>
        private readonly SemaphoreSlim sendeSperre = new SemaphoreSlim(1, 1);
        protected async Task Senden(ClientWebSocket ws, string text, CancellationToken tok)
        {
            byte[] b = Encoding.UTF8.GetBytes(text);
            // Only one frame at a time may be sent on a ClientWebSocket; the semaphore orders
            // concurrent callers.
            await sendeSperre.WaitAsync(tok);
            try { await ws.SendAsync(new ArraySegment<byte>(b), WebSocketMessageType.Text, true, tok); }
            finally { sendeSperre.Release(); }
        }

        /// <summary>Verbindung aufbauen, mit Zeitgrenze.</summary>
        protected static async Task Verbinden(ClientWebSocket ws, string url, CancellationToken tok)
        {
            using (var z = CancellationTokenSource.CreateLinkedTokenSource(tok))
            {
                // The link keeps a user stop working; connecting on its own is abandoned after 15
                // s and counts as a timeout.
                z.CancelAfter(15000);
                await ws.ConnectAsync(new Uri(url), z.Token);
            }
        }
    }

    /// <summary>Bruchstelle, die sich nicht von selbst heilt – die Verbindung
    /// wird danach nicht neu aufgebaut.</summary>
    public class EndgueltigException : Exception
    {
        public EndgueltigException(string m) : base(m) { }
    }
}

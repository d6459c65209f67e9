using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ElraVel
{
    // ==========================================================================
    //  TikFinity
    //
    //  Die TikFinity-Desktop-App stellt einen lokalen WebSocket-Server bereit
    //  (Standard ws://localhost:21213) und schickt jedes TikTok-Ereignis als
    //  JSON-Text-Frame dorthin. Diese Klasse verbindet sich NUR mit diesem lokalen
    //  Server.
    //
    //  Die Nachrichten sind JSON-Objekte mit {"event": …, "data": …} (je nach Version
    //  auch "type"/"eventName"/"name" bzw. "payload"/"eventData"; flache Frames ohne
    //  "data" werden direkt gelesen). Ausgewertet werden:
    //    chat/comment            comment · user.nickname · user.uniqueId
    //    gift                    giftName · repeatCount · diamondCount · repeatEnd
    //    like                    likeCount · totalLikeCount
    //    follow                  user.nickname · user.uniqueId
    //    subscribe               subMonth · user.nickname · user.uniqueId
    //    share                   user.nickname · user.uniqueId
    //    roomUser                viewerCount
    //    social                  über displayType/common.displayText.key als
    //                            Folgen oder Teilen erkannt
    //    Löschungen              deleteMsgIdsList/msgIds/deletedMsgId/…
    //  Alles Unbekannte wird NICHT angezeigt.
    //
    //  Jedes Ereignis mit msgId durchläuft NeueId(), damit doppelt eintreffende
    //  Frames nicht doppelt angezeigt werden.
    // ==========================================================================

    public class TikFinity : Anbindung
    {
        public const string StandardAdresse = "ws://localhost:21213/";
        public static string RohDatei = Path.Combine(Speicher.Ordner, "tikfinity-roh.log");

        public const int MaxNachricht = 256 * 1024;
        public const int MaxRohZeilen = 200;     // wie viele Rohzeilen ins Protokoll
        public const int MaxRohZeichen = 4000;

        public string Adresse = StandardAdresse;
        /// <summary>
        /// Schrittweite der Like-Meldungen: gemeldet wird, sobald der Gesamtstand die
        /// nächste runde Marke dieses Schritts erreicht.
        /// </summary>
        public int LikeSchritt = 1000;  // 1000 / 2500 / 5000 / 10000 / 20000 …
        public bool RohProtokoll = true; // die ersten JSON-Texte ins Protokoll – Ursachensuche bei fehlenden Anzeigen

        public int Verworfen = 0;

        private int rohZeilen = 0;
        private double likesGesamt;
        private double naechsteMarke;
        private int markenSchritt;
        private readonly object sperre = new object();
        // laufende Geschenk-Serien: Name+Geschenk → Zustand. Gezählt wird laufend;
        // gemeldet wird erst, wenn die Serie einen Augenblick schweigt – so steht am
        // Ende das, was der Nutzer zusammengeklickt hat, statt vieler Zwischenstände.
        private class Streak
        {
            public string Name;
            public string Geschenk;
            public double Anzahl;
            public double Diamanten;
            public DateTime Zuletzt;
        }
        public static double StreakTimeoutSek = 10;
        private readonly Dictionary<string, Streak> streaks = new Dictionary<string, Streak>();

        public TikFinity() { Name = "TikFinity"; }

        /// <summary>
        /// Prüft Schreibweise und Sicherheit der Adresse. Erlaubt ist NUR ws:// auf
        /// localhost/127.0.0.1 – kein fremder Host. Null, wenn die Adresse nicht passt.
        /// </summary>
        public static string AdresseOk(string a)
        {
            if (string.IsNullOrWhiteSpace(a)) return null;
            Uri u;
            if (!Uri.TryCreate(a.Trim(), UriKind.Absolute, out u)) return null;
            if (u.Scheme != "ws" || !string.IsNullOrEmpty(u.UserInfo)
                || !string.IsNullOrEmpty(u.Fragment)) return null;
            string h = u.Host.ToLowerInvariant();
            if (h != "localhost" && h != "127.0.0.1") return null;
            return u.AbsoluteUri;
        }

        private void Zuruecksetzen()
        {
            lock (sperre)
            {
                rohZeilen = 0; likesGesamt = 0; naechsteMarke = 0; markenSchritt = 0; Verworfen = 0;
                streaks.Clear(); ids.Clear(); idFolge.Clear();
                follower.Clear(); geteilt.Clear();
            }
        }

        /// <summary>
        /// Each connection starts from a clean state: duplicate IDs, the like baseline, the
        /// follower set and the share times are all cleared. After a reconnect, a follow can
        /// therefore be shown again, and likes restart from a new baseline.
        /// </summary>
        protected override async Task Laufen(CancellationToken tok)
        {
            string adr = AdresseOk(Adresse);
            if (adr == null)
                throw new EndgueltigException(Sprache.T("Adresse ungültig – erlaubt ist nur ws://localhost:… oder ws://127.0.0.1:…"));
            Zuruecksetzen();
            var ws = new ClientWebSocket();
            try
            {
                // An OperationCanceledException while tok is not cancelled is reported as "no
                // response" rather than passed on as a cancellation.
                try { await Verbinden(ws, adr, tok); }
                catch (OperationCanceledException) { if (tok.IsCancellationRequested) throw; throw new Exception(Sprache.T("TikFinity antwortet nicht")); }
                catch (WebSocketException) { throw new Exception(Sprache.T("TikFinity nicht erreichbar (läuft die Desktop-App?)")); }

                Uri u = new Uri(adr);
                Status(Zustand.Verbunden, "verbunden mit TikFinity ({0})", u.Host + ":" + u.Port);
                Protokoll.Schreibe("TikFinity: verbunden mit " + adr);

                // Geschenk-Serien im Sekundentakt darauf prüfen, ob sie verstummt sind
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(tok))
                {
                    CancellationToken t = cts.Token;
                    // Cancelling t makes Task.Delay throw, which ends this loop. Pending gift
                    // streaks are checked once per second.
                    _ = Task.Run(async () =>
                    {
                        while (!t.IsCancellationRequested)
                        {
                            await Task.Delay(1000, t);
                            StreaksPruefen(DateTime.UtcNow);
                        }
                    });
                    // The finally block stops the timer loop and flushes every open streak
                    // (DateTime.MaxValue), so a combo still counting is reported on disconnect or
                    // cancel.
                    try
                    {
                        while (ws.State == WebSocketState.Open)
                        {
                            string text = await EmpfangenBegrenzt(ws, tok);
                            if (text == null) break;     // Close-Frame: Verbindung beendet
                            if (text.Length == 0) continue; // Frame war zu groß – schon gezählt
                            Verarbeiten(text);
                        }
                    }
                    finally { cts.Cancel(); StreaksPruefen(DateTime.MaxValue); }
                }
                // Reached after a Close frame or when the socket leaves Open. Even a clean end
                // surfaces as an exception.
                throw new Exception(Sprache.T("von TikFinity getrennt"));
            }
            finally { ws.Dispose(); }
        }

        private async Task<string> EmpfangenBegrenzt(ClientWebSocket ws, CancellationToken tok)
        {
            var zw = new byte[16 * 1024];
            using (var ms = new MemoryStream())
            {
                bool zuGross = false;
                while (true)
                {
                    var seg = new ArraySegment<byte>(zw);
                    WebSocketReceiveResult r = await ws.ReceiveAsync(seg, tok);
                    // On a Close frame, any partly buffered message is dropped.
                    if (r.MessageType == WebSocketMessageType.Close) return null;
                    if (!zuGross)
                    {
                        // Once the total passes MaxNachricht (262144 bytes), the buffer is
                        // emptied, but the remaining fragments are still read up to EndOfMessage.
                        // This keeps the next receive aligned with the next message.
                        if (ms.Length + r.Count > MaxNachricht) { zuGross = true; ms.SetLength(0); }
                        else ms.Write(seg.Array, 0, r.Count);
                    }
                    if (r.EndOfMessage) break;
                }
                // An empty string is the signal for "dropped as too large". The caller skips it
                // without counting again.
                if (zuGross) { Interlocked.Increment(ref Verworfen); return ""; }
                // Decoding happens only after all fragments are joined, so a UTF-8 character split
                // across two fragments still decodes correctly.
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        // ------------------------------------------------------------------
        //  Ereignisse
        // ------------------------------------------------------------------

        public void Verarbeiten(string text)
        {
            if (text == null) return;
            // The same limit applies to text passed in directly, but here it is counted in
            // characters.
            if (text.Length > MaxNachricht) { Interlocked.Increment(ref Verworfen); return; }
            RohSchreiben(text);

            Dictionary<string, object> f;
            try { f = Json.Wert(text) as Dictionary<string, object>; }
            catch (Exception) { Interlocked.Increment(ref Verworfen); return; }
            // Valid JSON that is not an object is dropped without incrementing Verworfen.
            if (f == null) return;  // kein JSON-Objekt – verwerfen

            string ev = Str(f, "event", "type", "eventName", "name");
            object datenObj = Feld(f, "data", "payload", "eventData");
            var d = datenObj as Dictionary<string, object>;
            // Some frames carry "data" as a JSON string. It is parsed a second time.
            if (d == null && datenObj is string && ((string)datenObj).TrimStart().StartsWith("{"))
            { try { d = Json.Wert((string)datenObj) as Dictionary<string, object>; } catch (Exception) { } }
            if (d == null) d = f; // flache Frames (kein "data") sind bei TikFinity denkbar

            // An error in one event is only logged, so the receive loop keeps running.
            try { Ereignis(Normal(ev), d); }
            catch (Exception e)
            { Protokoll.Schreibe("TikFinity: Ereignis " + ElraVel.Ereignis.Saeubern(ev, 40) + " nicht verarbeitet: " + Kurz(e)); }
        }

        /// <summary>
        /// Ereignis-Schlüssel normieren: Kleinschrift nur aus Buchstaben und Ziffern, dazu
        /// TikTok-Bezeichnungen wie "webcast.chat.message" (WebcastChatMessage) → chat,
        /// "tiktokgift" → gift.
        /// </summary>
        private static string Normal(string ev)
        {
            if (ev == null) return "";
            var r = new StringBuilder();
            foreach (char c in ev.ToLowerInvariant())
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) r.Append(c);
            string s = r.ToString();
            // Example: "WebcastChatMessage" becomes "webcastchatmessage", then "chatmessage", then
            // "chat". "TikTokGift" becomes "gift". The length check keeps a bare "message"
            // unchanged.
            if (s.StartsWith("webcast")) s = s.Substring(7);
            if (s.EndsWith("message") && s.Length > 7) s = s.Substring(0, s.Length - 7);
            if (s.StartsWith("tiktok")) s = s.Substring(6);
            return s;
        }

        private void Ereignis(string ev, Dictionary<string, object> d)
        {
            // Deduplication runs before the switch, so events of unknown types also take slots in
            // the 1000-entry window.
            if (!NeueId(ev, d)) return; // doppelt – nie doppelt anzeigen
            switch (ev)
            {
                case "chat":
                case "comment":
                    Chat(d); break;

                case "gift":
                    Geschenk(d); break;

                case "like":
                    Like(d); break;

                case "follow":
                    Folgen(d); break;

                case "share":
                    Teilen(d); break;

                case "social":
                {   // TikTok schickt Folgen/Teilen gemeinsam als social-Ereignis
                    // The type is matched by substring. Anything containing neither "follow" nor
                    // "share" is ignored.
                    string art = Str(d, "displayType", "common.displayText.key", "label", "action", "type") ?? "";
                    art = art.ToLowerInvariant();
                    if (art.Contains("follow")) Folgen(d);
                    else if (art.Contains("share")) Teilen(d);
                    break;
                }

                case "subscribe":
                case "sub":
                case "subscription":
                case "superfan":
                {   // Abo-Monat nur übernehmen, wenn er plausibel ist
                    double? monat = Zahl(d, "subMonth", "user.subMonth", "months", "subscribeMonths");
                    // Months outside 1..9999 are sent as null rather than as a number.
                    int? m = monat != null && monat >= 1 && monat < 10000 ? (int)monat : (int?)null;
                    Zentrale.Senden("alert", ElraVel.Ereignis.Alert("sub", "tiktok", NutzerName(d), null, m, null));
                    break;
                }

                case "roomuser":
                {   // die Zahl der Zuschauer im Raum
                    double? z = Zahl(d, "viewerCount", "viewer_count", "viewers", "roomUserCount");
                    if (z != null && z >= 0)
                        Zentrale.Sitzung.Zuschauer("tiktok", (int)Math.Min(1e8, z.Value));
                    break;
                }

                case "imdelete":
                case "chatdelete":
                case "chatdeleted":
                case "deletemessage":
                case "messagedeleted":
                case "commentdelete":
                    Loeschen(d); break;
            }
        }

        // Doppelte Frames erkennen: die letzten 1000 Kennungen werden gemerkt. Bei
        // Geschenken gehören Serienstand und Serienende zur Kennung, Folgen/Teilen/social
        // teilen sich eine Kennung, alle übrigen Ereignisse werden nach Art getrennt.
        private readonly HashSet<string> ids = new HashSet<string>();
        private readonly Queue<string> idFolge = new Queue<string>();
        private readonly HashSet<string> follower = new HashSet<string>();
        private readonly Dictionary<string, DateTime> geteilt = new Dictionary<string, DateTime>();

        private bool NeueId(string ev, Dictionary<string, object> d)
        {
            string id = Str(d, "msgId", "messageId", "common.msgId", "event.msgId");
            // Frames without an ID are never treated as duplicates.
            if (string.IsNullOrEmpty(id)) return true;

            if (ev == "gift")
            {   // gleicher msgId, anderer Zustand = Fortschritt dieser Serie, kein Doppel
                // Example: msgId X with repeatCount 3 and then 5 gives two distinct keys. Only an
                // identical repeat of the same state is dropped.
                id = id + "|" + Str(d, "repeatCount", "gift.repeat_count", "repeat_count") + "|" + Str(d, "repeatEnd", "gift.repeat_end", "repeat_end");
            }
            else if (ev == "social" || ev == "follow" || ev == "share")
                id += "|sozial"; // dasselbe Ereignis kann als social und als follow/share eintreffen
            else
                id = id + "|" + ev;

            lock (sperre)
            {
                if (ids.Contains(id)) return false;
                ids.Add(id);
                // FIFO eviction: an ID is forgotten after 1000 newer ones, and a repeat arriving
                // after that is shown again.
                idFolge.Enqueue(id);
                while (idFolge.Count > 1000) ids.Remove(idFolge.Dequeue());
            }
            return true;
        }

        private void Chat(Dictionary<string, object> d)
        {
            string text = ElraVel.Ereignis.ChatText(Str(d, "comment", "text", "message", "content") ?? "", 500);
            // Empty or fully stripped texts are neither counted nor shown.
            if (text.Length == 0) return;
            var rollen = new List<string>();
            if (Wahr(d, "isModerator", "user.isModerator", "userIdentity.isModeratorOfAnchor")) rollen.Add("moderator");
            if (Wahr(d, "isSubscriber", "user.isSubscriber", "userIdentity.isSubscriberOfAnchor")) rollen.Add("abonnent");
            Nachrichten++;
            Zentrale.Senden("chat", ElraVel.Ereignis.Chat(ChatId(Str(d, "msgId", "messageId", "common.msgId", "id")), "tiktok", NutzerName(d), null, text, rollen, null));
        }

        /// <summary>
        /// Kennung eines Chat-Eintrags: nur ASCII-Buchstaben, Ziffern, '-' und '_',
        /// höchstens 60 Zeichen; fehlt sie, wird eine zufällige vergeben.
        /// </summary>
        private static string ChatId(string roh)
        {
            var r = new StringBuilder();
            if (roh != null)
                foreach (char c in roh)
                {
                    if (r.Length >= 60) break;
                    // The same cleanup is applied to deletion IDs, so they match the IDs of shown
                    // chat entries. Example: "7312-ab.c" becomes "tt-7312-abc".
                    if ((char.IsLetterOrDigit(c) && c < 128) || c == '-' || c == '_') r.Append(c);
                }
            return "tt-" + (r.Length > 0 ? r.ToString() : Guid.NewGuid().ToString("N").Substring(0, 12));
        }

        /// <summary>
        /// GESCHENK. TikFinity schickt je nach Version verschiedene Feldnamen – die
        /// wichtigen liegen einmal unter gift.* und einmal (flacher) direkt am Ereignis
        /// (giftId, giftName, repeatCount, diamondCount …). Einzelgeschenke kommen sofort;
        /// Combo-Geschenke werden gezählt und erst freigegeben, wenn die Serie endet oder stillsteht.
        /// </summary>
        private void Geschenk(Dictionary<string, object> d)
        {
            string name = NutzerName(d);
            string geschenk = ElraVel.Ereignis.Saeubern(Str(d,
                "giftName", "gift.name", "gift.giftName", "giftDetails.giftName",
                "extendedGiftInfo.name", "gift_name"), 40);
            // The count is clamped to 1..1e6 and the per-gift value to 0..1e7. A missing count
            // means one gift.
            double anzahl = Math.Max(1, Math.Min(1e6, Zahl(d, "repeatCount", "gift.repeat_count", "gift.repeatCount",
                                                               "repeat_count", "comboCount", "giftCount", "count") ?? 1));
            double wert = Math.Max(0, Math.Min(1e7, Zahl(d, "diamondCount", "gift.diamond_count", "gift.diamondCount",
                                                                "giftDetails.diamondCount", "extendedGiftInfo.diamond_count",
                                                                "diamond_count", "diamonds") ?? 0));
            double? typ = Zahl(d, "giftType", "gift.gift_type", "gift.giftType", "giftDetails.giftType", "gift_type");
            object ende = Feld(d, "repeatEnd", "gift.repeat_end", "gift.repeatEnd", "repeat_end");
            // Combo-Geschenke (giftType 1, oder ohne Typ mit repeatEnd) laufen als Serie,
            // bis repeatEnd gesetzt ist; bis dahin wird nur der Stand gemerkt.
            bool comboGeschenk = typ == 1 || (typ == null && ende != null);
            bool serie = comboGeschenk && !IstWahr(ende);

            // The user ID falls back to the display name, and the gift ID falls back to the gift
            // name.
            string schlüssel = (Str(d, "uniqueId", "user.uniqueId", "userId", "user.userId") ?? name) + "|" + (Str(d, "giftId", "gift.id", "gift.giftId") ?? geschenk);
            if (serie)
            {
                // Each frame replaces the stored state. The count is taken as sent, not added to
                // the previous one.
                lock (sperre)
                    streaks[schlüssel] = new Streak { Name = name, Geschenk = geschenk, Anzahl = anzahl, Diamanten = wert, Zuletzt = DateTime.UtcNow };
                return;
            }
            // The final frame removes the pending streak, so the timer cannot report it a second
            // time.
            lock (sperre) streaks.Remove(schlüssel);
            Melden(name, geschenk, anzahl, wert);
        }

        private static void Melden(string name, string geschenk, double anzahl, double wert)
        {
            var alert = ElraVel.Ereignis.Alert("geschenk-tiktok", "tiktok", name, anzahl, null, geschenk);
            // Diamonds are count times value per gift, for example 12 × 5 = 60.
            alert["diamanten"] = Math.Round(anzahl * wert);
            Zentrale.Senden("alert", alert);
        }

        /// <summary>Streaks melden, deren Serie <see cref="StreakTimeoutSek"/> lang geschwiegen hat
        /// (bzw. alle beim Trennen).</summary>
        public void StreaksPruefen(DateTime jetzt)
        {
            var fällig = new List<Streak>();
            lock (sperre)
            {
                // The keys are iterated over a copy because entries are removed inside the loop.
                foreach (string k in new List<string>(streaks.Keys))
                    if (jetzt == DateTime.MaxValue || (jetzt - streaks[k].Zuletzt).TotalSeconds >= StreakTimeoutSek)
                    { fällig.Add(streaks[k]); streaks.Remove(k); }
            }
            // Reporting happens outside the lock.
            foreach (var s in fällig) Melden(s.Name, s.Geschenk, s.Anzahl, s.Diamanten);
        }

        /// <summary>
        /// LIKES mit Anzeige-Schwelle: gemeldet wird, sobald der Gesamtstand die nächste
        /// runde Marke des Schritts erreicht – mit dem erreichten Wert. Beim ersten
        /// Meldewert wird nur das in diesem Moment Zugewachsene gezählt (nicht die
        /// bisherige Historie).
        /// </summary>
        private void Like(Dictionary<string, object> d)
        {
            double? ein = Zahl(d, "likeCount", "like_count", "count", "likes");
            double? gesamt = Zahl(d, "totalLikeCount", "total_like_count", "totalLikes", "total");
            if (ein != null && (ein < 0 || ein > 1e6)) ein = null;   // Schutz vor Falschwerten
            if (gesamt != null && (gesamt < 0 || gesamt > 1e12)) gesamt = null;
            if (ein == null && gesamt == null) return;

            string name = NutzerName(d);
            double komplett = 0;
            double zuwachs;
            lock (sperre)
            {
                // The step is at least 10, which also guards against a zero or negative setting.
                int schritt = Math.Max(10, LikeSchritt);
                if (markenSchritt == 0)
                {   // erste Meldung seit dem Start: Schnitt auf den ersten Wert legen, sonst
                    // würde die ganze bisher unbekannte Historie als Zuwachs gezählt
                    likesGesamt = gesamt != null ? Math.Max(0, gesamt.Value - (ein ?? 0)) : 0;
                    // Example: a baseline of 2300 with step 1000 gives a next mark of 3000.
                    naechsteMarke = (Math.Floor(likesGesamt / schritt) + 1) * schritt;
                    markenSchritt = schritt;
                }
                else if (schritt != markenSchritt)
                {   // die Stufe wurde geändert: nächste Marke vom aktuellen Stand aus legen
                    markenSchritt = schritt;
                    naechsteMarke = (Math.Floor(likesGesamt / schritt) + 1) * schritt;
                }
                // With a total present, the maximum is kept, so a lower or late total never
                // reduces the count.
                double neu = gesamt != null ? Math.Max(likesGesamt, gesamt.Value)
                                            : likesGesamt + (ein ?? 0);
                // The per-frame count is preferred. Otherwise growth is the rise of the total,
                // never negative.
                zuwachs = ein ?? Math.Max(0, neu - likesGesamt);
                likesGesamt = neu;
                if (likesGesamt >= naechsteMarke)
                {
                    // Example: jumping from 2990 to 5200 with step 1000 sends a single alert for
                    // 5000 and sets the next mark to 6000. The marks 3000 and 4000 get no alerts
                    // of their own.
                    komplett = Math.Floor(likesGesamt / schritt) * schritt;
                    naechsteMarke = komplett + schritt;
                }
            }
            Zentrale.Sitzung.Zaehlen("likes", zuwachs);
            if (komplett > 0)
                Zentrale.Senden("alert", ElraVel.Ereignis.Alert("like", "tiktok", name, komplett));
        }

        private void Folgen(Dictionary<string, object> d)
        {
            string name = NutzerName(d);
            string schlüssel = Str(d, "uniqueId", "user.uniqueId", "userId", "user.userId") ?? name;
            lock (sperre)
            {
                if (follower.Contains(schlüssel)) return;   // schon einmal gemeldet (z. B. doppelter Frame)
                // The set is capped at 100000. Beyond that, new followers are still shown but no
                // longer remembered.
                if (follower.Count < 100000) follower.Add(schlüssel);
            }
            Zentrale.Senden("alert", ElraVel.Ereignis.Alert("follow", "tiktok", name));
        }

        private void Teilen(Dictionary<string, object> d)
        {
            string name = NutzerName(d);
            string schlüssel = Str(d, "uniqueId", "user.uniqueId", "userId", "user.userId") ?? name;
            DateTime jetzt = DateTime.UtcNow;
            lock (sperre)
            {
                DateTime alt;
                // The same user sharing again within 30 seconds is not shown.
                if (geteilt.TryGetValue(schlüssel, out alt) && (jetzt - alt).TotalSeconds < 30) return;
                // Over 5000 entries the map is cleared, which also forgets the 30-second windows.
                if (geteilt.Count > 5000) geteilt.Clear();
                geteilt[schlüssel] = jetzt;
            }
            Zentrale.Senden("alert", ElraVel.Ereignis.Alert("teilen", "tiktok", name));
        }

        private void Loeschen(Dictionary<string, object> d)
        {
            int geloescht = 0;
            var liste = Feld(d, "deleteMsgIdsList", "msgIds", "messageIds", "deletedMsgIds") as System.Collections.IList;
            if (liste != null)
                foreach (object id in liste)
                {
                    // A null entry ends processing of the whole list.
                    if (id == null) break;
                    // At most 50 IDs from the list are sent.
                    if (geloescht++ >= 50) break;
                    Zentrale.Senden("chat-loeschen", new Dictionary<string, object> { { "id", ChatId(Convert.ToString(id, CultureInfo.InvariantCulture)) } });
                }
            string einzeln = Str(d, "deletedMsgId", "targetMsgId", "msgIdToDelete");
            if (einzeln != null) { Zentrale.Senden("chat-loeschen", new Dictionary<string, object> { { "id", ChatId(einzeln) } }); geloescht++; }
            // Names are used only when no ID was found at all.
            if (geloescht == 0)
            {
                // ohne Kennung: Nachrichten nach Name entfernen
                string n = ElraVel.Ereignis.Saeubern(Str(d, "nickname", "user.nickname", "uniqueId", "user.uniqueId"), 40);
                if (!string.IsNullOrEmpty(n)) Zentrale.Senden("chat-loeschen", new Dictionary<string, object> { { "name", n } });
            }
        }

        private static string NutzerName(Dictionary<string, object> d)
        {
            string n = ElraVel.Ereignis.Saeubern(Str(d,
                "nickname", "user.nickname", "userDetails.nickname", "displayName", "user.displayName", "sender.nickname"), 40);
            if (string.IsNullOrEmpty(n))
                n = ElraVel.Ereignis.Saeubern(Str(d,
                    "uniqueId", "user.uniqueId", "userDetails.uniqueId", "username", "user.username", "sender.uniqueId"), 40);
            // "Jemand" is used when neither a nickname nor a unique ID yields text.
            return string.IsNullOrEmpty(n) ? "Jemand" : n;
        }

        // ------------------------------------------------------------------
        //  Feld-Zugriff mit Pfaden wie "gift.repeat_count"
        // ------------------------------------------------------------------

        private static object Feld(object d, params string[] pfade)
        {
            foreach (string p in pfade)
            {
                object v = Json.Hole(d, p);
                if (v != null) return v;
            }
            return null;
        }

        private static string Str(object d, params string[] pfade)
        {
            object v = Feld(d, pfade);
            // Objects and arrays give null, so a nested value never turns into its type name as
            // text.
            if (v == null || v is System.Collections.IDictionary || (v is System.Collections.IList && !(v is string))) return null;
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        private static double? Zahl(object d, params string[] pfade)
        {
            foreach (string p in pfade)
            {
                double? v = Json.Zahl(Json.Hole(d, p));
                // NaN and infinity are skipped, and the next path is tried.
                if (v != null && !double.IsNaN(v.Value) && !double.IsInfinity(v.Value)) return v;
            }
            return null;
        }

        private static bool IstWahr(object o)
        {
            if (o is bool) return (bool)o;
            double? z = Json.Zahl(o);
            // Any non-zero number counts as true. Of strings, only "true" (any case, trimmed)
            // counts.
            if (z != null) return z.Value != 0;
            return o is string && ((string)o).Trim().ToLowerInvariant() == "true";
        }

        private static bool Wahr(object d, params string[] pfade) { return IstWahr(Feld(d, pfade)); }

        // ------------------------------------------------------------------
        //  Rohprotokoll
        // ------------------------------------------------------------------

        private void RohSchreiben(string text)
        {
            if (!RohProtokoll) return;
            lock (sperre)
            {
                // Only the first 200 frames per connection are logged, since rohZeilen is reset on
                // each connect.
                if (rohZeilen >= MaxRohZeilen) return;
                rohZeilen++;
                // File errors are swallowed so logging never interrupts event handling.
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(RohDatei));
                    var fi = new FileInfo(RohDatei);
                    // At the first line of a connection, a file over 1 MiB is deleted and started
                    // fresh.
                    if (rohZeilen == 1 && fi.Exists && fi.Length > 1024 * 1024) File.Delete(RohDatei);
                    string zeile = text.Length > MaxRohZeichen ? text.Substring(0, MaxRohZeichen) + " …[gekürzt, " + text.Length + " Zeichen]" : text;
                    // Line breaks are flattened so each frame stays on one line.
                    zeile = zeile.Replace("\r", " ").Replace("\n", " ");
                    if (rohZeilen == 1) zeile = "=== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " GlowCast " + Produkt.Version + ", " + Adresse + " ===" + Environment.NewLine + zeile;
                    File.AppendAllText(RohDatei, zeile + Environment.NewLine, new UTF8Encoding(false));
                }
                catch (Exception) { }
            }
        }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ElraVel
{
    // YouTube-Livechat über die YouTube Data API v3 mit dem API-Schlüssel der Nutzerin.
    //
    // Erst wird zum Video die Kennung des Livechats geholt (videos, liveStreamingDetails),
    // dann wird der Chat seitenweise abgefragt (liveChat/messages) – nie schneller als alle
    // sechs Sekunden und nie schneller, als YouTube es mit pollingIntervalMillis verlangt;
    // das Tageskontingent reicht so für gut drei Stunden. Einmal pro Minute wird das Video
    // erneut abgefragt, für die Zuschauerzahl und um das Ende des Streams zu bemerken.
    public class YouTube : Anbindung
    {
        private static readonly HttpClient http = Netz.Client();

        public static string ApiAdresse = "https://www.googleapis.com/youtube/v3/";
        public static int MindestAbstandMs = 6000;

        private static readonly Regex idMuster = new Regex("^[A-Za-z0-9_-]{11}$");
        // watch?v=…, youtu.be/…, /live/…, /embed/…, /shorts/…, studio.youtube.com/video/…
        private static readonly Regex linkMuster = new Regex(@"(?:[?&]v=|youtu\.be/|/(?:live|embed|shorts|video)/)([A-Za-z0-9_-]{11})(?![A-Za-z0-9_-])");

        public string Schluessel, Video;

        public YouTube() { Name = "YouTube"; }

        /// <summary>Video-ID aus einer ID oder einem ganzen Link; "" wenn keine darin steckt.</summary>
        public static string VideoIdAus(string s)
        {
            s = (s ?? "").Trim();
            if (idMuster.IsMatch(s)) return s;
            Match m = linkMuster.Match(s);
            return m.Success ? m.Groups[1].Value : "";
        }

        protected override async Task Laufen(CancellationToken tok)
        {
            string schluessel = (Schluessel ?? "").Trim();
            string video = VideoIdAus(Video);
            if (schluessel.Length == 0) throw new EndgueltigException(Sprache.T("kein API-Schlüssel eingetragen"));
            if (video.Length == 0) throw new EndgueltigException(Sprache.T("keine gültige Video-ID"));

            string chat = await ChatSuchen(video, schluessel, tok);
            DateTime naechstesVideo = DateTime.UtcNow.AddMinutes(1);
            string seite = null;
            bool erste = true;
            while (true)
            {
                var antwort = await Abruf("liveChat/messages?part=snippet,authorDetails&liveChatId="
                    + Uri.EscapeDataString(chat) + (seite != null ? "&pageToken=" + Uri.EscapeDataString(seite) : ""), schluessel, tok);
                Status(Zustand.Verbunden, "verbunden, liest Chat");
                // The first page holds the chat from before the connection; it only sets the page
                // token, so that backlog is not replayed (as Kick skips its first poll).
                if (!erste)
                    foreach (var e in Abbilden(antwort))
                    {
                        Nachrichten++;
                        Zentrale.Senden(e.Key, e.Value);
                    }
                erste = false;
                if (Json.Hole(antwort, "offlineAt") != null) throw new EndgueltigException(Sprache.T("Livestream beendet"));
                seite = Json.Str(antwort, "nextPageToken") ?? seite;

                if (DateTime.UtcNow > naechstesVideo)
                {
                    naechstesVideo = DateTime.UtcNow.AddMinutes(1);
                    chat = await ChatSuchen(video, schluessel, tok);
                }
                double warten = Json.Zahl(Json.Hole(antwort, "pollingIntervalMillis")) ?? 0;
                // An interval above a minute is capped there, so a stray value cannot stall the chat.
                await Task.Delay((int)Math.Max(MindestAbstandMs, Math.Min(60000, warten)), tok);
            }
        }

        /// <summary>Kennung des Livechats zum Video; meldet nebenbei die Zuschauerzahl.</summary>
        private static async Task<string> ChatSuchen(string video, string schluessel, CancellationToken tok)
        {
            var antwort = await Abruf("videos?part=liveStreamingDetails&id=" + video, schluessel, tok);
            IList liste = Json.Hole(antwort, "items") as IList;
            if (liste == null || liste.Count == 0) throw new EndgueltigException(Sprache.T("Video nicht gefunden"));
            object details = Json.Hole(liste[0], "liveStreamingDetails");
            // concurrentViewers comes as a string and only while the stream is live.
            double? zuschauer = Json.Zahl(Json.Hole(details, "concurrentViewers"));
            if (zuschauer.HasValue) Zentrale.Sitzung.Zuschauer("youtube", (int)Math.Min(1e8, zuschauer.Value));
            string chat = Json.Str(details, "activeLiveChatId");
            if (!string.IsNullOrEmpty(chat)) return chat;
            if (Json.Hole(details, "actualEndTime") != null) throw new EndgueltigException(Sprache.T("Livestream beendet"));
            // Not live yet (or chat off): the frame retries with its growing pause.
            throw new Exception(Sprache.T("Video ist (noch) nicht live oder der Chat ist aus"));
        }

        private static async Task<Dictionary<string, object>> Abruf(string pfad, string schluessel, CancellationToken tok)
        {
            using (var frist = CancellationTokenSource.CreateLinkedTokenSource(tok))
            {
                // 15 s per request; running out counts as a timeout in the frame.
                frist.CancelAfter(15000);
                HttpResponseMessage r;
                try { r = await http.GetAsync(ApiAdresse + pfad + "&key=" + Uri.EscapeDataString(schluessel), frist.Token); }
                catch (HttpRequestException) { throw new Exception(Sprache.T("YouTube nicht erreichbar")); }
                using (r)
                {
                    string inhalt = await r.Content.ReadAsStringAsync();
                    if (!r.IsSuccessStatusCode) throw Fehler((int)r.StatusCode, inhalt);
                    return Json.Objekt(inhalt);
                }
            }
        }

        /// <summary>
        /// Fehlerantwort der API → Ausnahme mit Statustext. Kontingent, Schlüssel, nicht
        /// aktivierte API und beendeter Chat sind endgültig – ein neuer Versuch hilft da nicht.
        /// </summary>
        public static Exception Fehler(int code, string koerper)
        {
            // Reasons stand in error.errors[].reason and, in newer answers, in error.details[].reason.
            var gruende = new List<string>();
            Dictionary<string, object> o = null;
            try { o = Json.Objekt(koerper); } catch (Exception) { }
            foreach (string feld in new[] { "error.errors", "error.details" })
                foreach (object e in Json.Hole(o, feld) as IList ?? new ArrayList())
                    gruende.Add(Json.Str(e, "reason"));
            if (gruende.Contains("quotaExceeded") || gruende.Contains("dailyLimitExceeded"))
                return new EndgueltigException(Sprache.T("Tageskontingent aufgebraucht – morgen wieder (Mitternacht US-Westküste)"));
            if (gruende.Contains("keyInvalid") || gruende.Contains("API_KEY_INVALID"))
                return new EndgueltigException(Sprache.T("API-Schlüssel ungültig"));
            if (gruende.Contains("accessNotConfigured") || gruende.Contains("SERVICE_DISABLED"))
                return new EndgueltigException(Sprache.T("YouTube Data API v3 im Google-Projekt nicht aktiviert"));
            if (gruende.Contains("liveChatEnded"))
                return new EndgueltigException(Sprache.T("Livechat beendet"));
            if (gruende.Contains("liveChatDisabled")) return new Exception(Sprache.T("Livechat ist deaktiviert"));
            if (gruende.Contains("liveChatNotFound")) return new Exception(Sprache.T("Livechat nicht gefunden"));
            return new Exception(Sprache.T("YouTube lehnt ab (HTTP {0})", code));
        }

        /// <summary>
        /// Eine Seite liveChat/messages → Meldungen an die Zentrale (Art, Daten), in der
        /// Reihenfolge der Seite. Unbekannte Arten fallen weg.
        /// </summary>
        public static List<KeyValuePair<string, Dictionary<string, object>>> Abbilden(Dictionary<string, object> seite)
        {
            var meldungen = new List<KeyValuePair<string, Dictionary<string, object>>>();
            foreach (object o in Json.Hole(seite, "items") as IList ?? new ArrayList())
            {
                string name = Ereignis.Saeubern(Json.Str(o, "authorDetails.displayName"), 40);
                if (string.IsNullOrEmpty(name)) name = "?";
                string typ = Json.Str(o, "snippet.type");
                switch (typ)
                {
                    case "textMessageEvent":
                    {
                        string text = Ereignis.ChatText(Json.Str(o, "snippet.textMessageDetails.messageText")
                            ?? Json.Str(o, "snippet.displayMessage"), 500);
                        if (text.Length == 0) break;
                        var abzeichen = new List<string>();
                        if (Json.Hole(o, "authorDetails.isChatOwner") as bool? == true) abzeichen.Add("broadcaster");
                        if (Json.Hole(o, "authorDetails.isChatModerator") as bool? == true) abzeichen.Add("moderator");
                        if (Json.Hole(o, "authorDetails.isChatSponsor") as bool? == true) abzeichen.Add("abonnent");
                        meldungen.Add(Meldung("chat", Ereignis.Chat("yt-" + Ereignis.Saeubern(Json.Str(o, "id"), 80),
                            "youtube", name, null, text, abzeichen)));
                        break;
                    }
                    case "superChatEvent":
                    case "superStickerEvent":
                    {
                        string d = typ == "superChatEvent" ? "snippet.superChatDetails." : "snippet.superStickerDetails.";
                        double? mikros = Json.Zahl(Json.Hole(o, d + "amountMicros"));
                        string text = typ == "superChatEvent" ? Json.Str(o, d + "userComment")
                            : Json.Str(o, d + "superStickerMetadata.altText");
                        meldungen.Add(Meldung("alert", Ereignis.Alert("superchat", "youtube", name,
                            mikros / 1000000, null, Ereignis.Saeubern(text, 300), Json.Str(o, d + "currency"))));
                        break;
                    }
                    case "newSponsorEvent":
                        meldungen.Add(Meldung("alert", Ereignis.Alert("mitglied", "youtube", name)));
                        break;
                    case "memberMilestoneChatEvent":
                    {
                        double? m = Json.Zahl(Json.Hole(o, "snippet.memberMilestoneChatDetails.memberMonth"));
                        int? monate = m.HasValue && m.Value > 0 && m.Value < 10000 ? (int?)m.Value : null;
                        meldungen.Add(Meldung("alert", Ereignis.Alert("mitglied", "youtube", name, null, monate,
                            Ereignis.Saeubern(Json.Str(o, "snippet.memberMilestoneChatDetails.userComment"), 300))));
                        break;
                    }
                    case "messageDeletedEvent":
                        meldungen.Add(Meldung("chat-loeschen", new Dictionary<string, object>
                            { { "id", "yt-" + Ereignis.Saeubern(Json.Str(o, "snippet.messageDeletedDetails.deletedMessageId"), 80) } }));
                        break;
                    case "userBannedEvent":
                    {
                        string wer = Ereignis.Saeubern(Json.Str(o, "snippet.userBannedDetails.bannedUserDetails.displayName"), 40);
                        if (!string.IsNullOrEmpty(wer))
                            meldungen.Add(Meldung("chat-loeschen", new Dictionary<string, object> { { "name", wer } }));
                        break;
                    }
                }
            }
            return meldungen;
        }

        private static KeyValuePair<string, Dictionary<string, object>> Meldung(string typ, Dictionary<string, object> daten)
        {
            return new KeyValuePair<string, Dictionary<string, object>>(typ, daten);
        }
    }
}

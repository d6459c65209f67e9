using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ElraVel
{
    // Twitch-Chat ohne Anmeldung – IRC über Websocket.
    //
    // Der Client meldet sich als anonymer „justinfan…“ an, fordert Tags und Befehle an
    // und tritt dem Kanal bei. Danach liest er nur mit:
    //   PRIVMSG     Chatzeile (Name, Farbe, Abzeichen, Emotes) · Bits als Alert
    //   USERNOTICE  Sub, Re-Sub, Geschenk-Sub, Geschenk-Paket, Raid
    //   CLEARMSG    eine Nachricht gelöscht · CLEARCHAT Nutzer gebannt oder Chat geleert
    //   PING        wird mit PONG beantwortet · RECONNECT baut neu auf
    // Ist das Twitch-Konto über EventSub verbunden, kommen die Alerts von dort
    // (AlertsUeberEventSub) – dann liefert der Chat nur noch die Zeilen.
    public class Twitch : Anbindung
    {
        public static string IrcAdresse = "wss://irc-ws.chat.twitch.tv:443";

        /// <summary>Kanal wie eingetragen – Name, #Name oder Link; gelesen wird er beim Verbinden.</summary>
        public string Kanal;
        /// <summary>Von der Steuerung gesetzt, solange EventSub die Alerts liefert.</summary>
        public volatile bool AlertsUeberEventSub;

        public Twitch() { Name = "Twitch"; }

        protected override async Task Laufen(CancellationToken tok)
        {
            string kanal = Shoutout.LoginAus((Kanal ?? "").Trim().TrimStart('#'));
            if (kanal == null)
                throw new EndgueltigException(Sprache.T(string.IsNullOrWhiteSpace(Kanal) ? "kein Kanal eingetragen" : "Kanalname ungültig"));

            var ws = new ClientWebSocket();
            try
            {
                await Verbinden(ws, IrcAdresse, tok);
                await Senden(ws, "CAP REQ :twitch.tv/tags twitch.tv/commands", tok);
                await Senden(ws, "NICK justinfan" + new Random().Next(10000, 100000), tok);
                await Senden(ws, "JOIN #" + kanal, tok);
                while (true)
                {
                    string roh;
                    using (var frist = CancellationTokenSource.CreateLinkedTokenSource(tok))
                    {
                        // Twitch pingt etwa alle fünf Minuten; bleibt länger alles still, ist die
                        // Verbindung tot, ohne dass der Socket es merkt.
                        frist.CancelAfter(TimeSpan.FromMinutes(6));
                        try { roh = await Empfangen(ws, frist.Token); }
                        catch (OperationCanceledException)
                        {
                            if (tok.IsCancellationRequested) throw;
                            throw new Exception(Sprache.T("kein Lebenszeichen von Twitch"));
                        }
                    }
                    if (roh == null) throw new Exception(Sprache.T("von Twitch getrennt"));

                    // Ein Frame kann mehrere IRC-Zeilen tragen.
                    foreach (string text in roh.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        Zeile z = Zeile.Lesen(text);
                        if (z == null) continue;
                        switch (z.Befehl)
                        {
                            case "PING":
                                await Senden(ws, "PONG :" + z.Text, tok);
                                break;
                            case "RECONNECT":
                                throw new Exception(Sprache.T("Twitch bittet um Neuverbindung"));
                            case "ROOMSTATE":
                                // Folgt auf den Beitritt – erst dann ist man wirklich im Kanal.
                                Status(Zustand.Verbunden, "verbunden mit #{0}", kanal);
                                break;
                            case "PRIVMSG":
                            case "USERNOTICE":
                            {
                                Nachrichten++;
                                var chat = z.Befehl == "PRIVMSG" ? ChatAus(z) : null;
                                if (chat != null) Zentrale.Senden("chat", chat);
                                // The flag is read per message, so a change by EventSub applies at once.
                                var alert = AlertsUeberEventSub ? null : AlertAus(z);
                                if (alert != null) Zentrale.Senden("alert", alert);
                                break;
                            }
                            case "CLEARMSG":
                                Zentrale.Senden("chat-loeschen", new Dictionary<string, object>
                                    { { "id", "tw-" + Ereignis.Saeubern(z.Tag("target-msg-id"), 80) } });
                                break;
                            case "CLEARCHAT":
                            {
                                // Mit Login: ein Nutzer gebannt oder gesperrt; ohne: der ganze Chat geleert.
                                string wer = Ereignis.Saeubern(z.Text, 40);
                                Zentrale.Senden("chat-loeschen", string.IsNullOrEmpty(wer)
                                    ? new Dictionary<string, object>()
                                    : new Dictionary<string, object> { { "name", wer } });
                                break;
                            }
                        }
                    }
                }
            }
            finally { ws.Dispose(); }
        }

        /// <summary>Chatzeile aus einer PRIVMSG – null, wenn nach dem Säubern kein Text bleibt.</summary>
        public static Dictionary<string, object> ChatAus(Zeile z)
        {
            string roh = z.Text ?? "";
            // „/me“ kommt als CTCP-ACTION; die Emote-Stellen zählen ohne die Hülle.
            if (roh.StartsWith("\u0001ACTION ", StringComparison.Ordinal) && roh.EndsWith("\u0001", StringComparison.Ordinal))
                roh = roh.Substring(8, roh.Length - 9);
            string text = Ereignis.ChatText(roh, 500);
            if (text.Length == 0) return null;
            // Twitch zählt Emote-Stellen in Unicode-Zeichen wie StringInfoLaenge. Was hinter dem
            // Schnitt bei 500 liegt, fällt weg (wie bei Kick).
            int laenge = new StringInfoLaenge(text).Laenge;

            // emotes=25:0-4,12-16/emotesv2_abc:6-10
            var emotes = new List<Dictionary<string, object>>();
            foreach (string eintrag in (z.Tag("emotes") ?? "").Split('/'))
            {
                int d = eintrag.IndexOf(':');
                if (d <= 0) continue;
                string url = "https://static-cdn.jtvnw.net/emoticons/v2/" + Uri.EscapeDataString(eintrag.Substring(0, d)) + "/default/dark/1.0";
                foreach (string bereich in eintrag.Substring(d + 1).Split(','))
                {
                    string[] vb = bereich.Split('-');
                    int von, bis;
                    if (vb.Length == 2 && int.TryParse(vb[0], out von) && int.TryParse(vb[1], out bis)
                        && von >= 0 && von <= bis && bis < laenge && emotes.Count < 60)
                        emotes.Add(Ereignis.Emote(von, bis, url));
                }
            }
            // Twitch ordnet nach Emote, das Overlay liest von vorn nach hinten.
            emotes.Sort((a, b) => ((int)a["von"]).CompareTo((int)b["von"]));

            var abzeichen = new List<string>();
            foreach (string b in (z.Tag("badges") ?? "").Split(','))
            {
                string art = b.Split('/')[0];
                // Subscriber and founder both become "abonnent", added once, as for Kick.
                string a = art == "broadcaster" ? "broadcaster"
                    : art == "moderator" ? "moderator"
                    : art == "vip" ? "vip"
                    : (art == "subscriber" || art == "founder") ? "abonnent" : null;
                if (a != null && !abzeichen.Contains(a)) abzeichen.Add(a);
            }
            var zeile = Ereignis.Chat("tw-" + Ereignis.Saeubern(z.Tag("id"), 80), "twitch",
                NutzerName(z, "?"), z.Tag("color"), text, abzeichen, emotes);
            // CLEARCHAT names the login; the line shows the display name, which can differ.
            zeile["login"] = Ereignis.Saeubern(z.Nick, 40);
            return zeile;
        }

        /// <summary>
        /// Alert aus Bits in einer PRIVMSG oder aus einer USERNOTICE – dieselben, die
        /// TwitchEventSub.Abbilden baut; null für alles andere.
        /// </summary>
        public static Dictionary<string, object> AlertAus(Zeile z)
        {
            string name = NutzerName(z, "Jemand");
            if (z.Befehl == "PRIVMSG")
            {
                double bits = Json.Zahl(z.Tag("bits")) ?? 0;
                return bits > 0 ? Ereignis.Alert("bits", "twitch", name, Math.Floor(bits), null, Ereignis.Saeubern(z.Text, 300)) : null;
            }
            if (z.Befehl != "USERNOTICE") return null;
            string art = z.Tag("msg-id");
            bool anonym = z.Tag("login") == "ananonymousgifter" || (art ?? "").StartsWith("anon", StringComparison.Ordinal);
            switch (art)
            {
                case "sub":
                    return Ereignis.Alert("sub", "twitch", name);
                case "resub":
                {
                    double? m = Json.Zahl(z.Tag("msg-param-cumulative-months"));
                    // Months outside 1..9999 go out as null, as in TwitchEventSub.
                    int? monate = m.HasValue && m.Value > 0 && m.Value < 10000 ? (int?)m.Value : null;
                    return Ereignis.Alert("resub", "twitch", name, null, monate, Ereignis.Saeubern(z.Text, 300));
                }
                case "subgift":
                case "anonsubgift":
                    // Ein Geschenk-Paket kommt als submysterygift mit der Anzahl und danach als je
                    // ein subgift mit derselben community-gift-id – gezählt wird nur das Paket.
                    if (!string.IsNullOrEmpty(z.Tag("msg-param-community-gift-id"))) return null;
                    return Ereignis.Alert("geschenk", "twitch", anonym ? Sprache.T("Anonym") : name, 1);
                case "submysterygift":
                case "anonsubmysterygift":
                    return Ereignis.Alert("geschenk", "twitch", anonym ? Sprache.T("Anonym") : name,
                        Math.Max(1, Math.Floor(Json.Zahl(z.Tag("msg-param-mass-gift-count")) ?? 1)));
                case "raid":
                {
                    var raid = Ereignis.Alert("raid", "twitch", name, Math.Max(0, Json.Zahl(z.Tag("msg-param-viewerCount")) ?? 0));
                    string anmeldung = Shoutout.LoginAus(z.Tag("msg-param-login") ?? z.Tag("login"));
                    if (anmeldung != null) raid["login"] = anmeldung;
                    return raid;
                }
            }
            return null;
        }

        /// <summary>Anzeigename, sonst Login, sonst der Ersatz – wie TwitchEventSub.</summary>
        private static string NutzerName(Zeile z, string ersatz)
        {
            string wert = Ereignis.Saeubern(z.Tag("display-name"), 40);
            if (string.IsNullOrEmpty(wert)) wert = Ereignis.Saeubern(z.Tag("login") ?? z.Nick, 40);
            return string.IsNullOrEmpty(wert) ? ersatz : wert;
        }

        /// <summary>Eine IRC-Zeile: „@tags :nick!… BEFEHL #kanal :text“.</summary>
        public class Zeile
        {
            public readonly Dictionary<string, string> Tags = new Dictionary<string, string>(StringComparer.Ordinal);
            public string Nick, Befehl, Kanal, Text;

            public string Tag(string name)
            {
                string w;
                return Tags.TryGetValue(name, out w) ? w : null;
            }

            /// <summary>Liest eine Zeile; null, wenn sie keinen Befehl hat.</summary>
            public static Zeile Lesen(string zeile)
            {
                var z = new Zeile();
                string rest = zeile;
                if (rest.StartsWith("@", StringComparison.Ordinal))
                {
                    int ende = rest.IndexOf(' ');
                    if (ende < 0) return null;
                    foreach (string paar in rest.Substring(1, ende - 1).Split(';'))
                    {
                        int gleich = paar.IndexOf('=');
                        if (gleich < 0) z.Tags[paar] = "";
                        else z.Tags[paar.Substring(0, gleich)] = Entmaskieren(paar.Substring(gleich + 1));
                    }
                    rest = rest.Substring(ende + 1);
                }
                if (rest.StartsWith(":", StringComparison.Ordinal))
                {
                    int ende = rest.IndexOf(' ');
                    if (ende < 0) return null;
                    z.Nick = rest.Substring(1, ende - 1).Split('!')[0];
                    rest = rest.Substring(ende + 1);
                }
                int t = rest.IndexOf(" :", StringComparison.Ordinal);
                if (t >= 0) { z.Text = rest.Substring(t + 2); rest = rest.Substring(0, t); }
                string[] teile = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (teile.Length == 0) return null;
                z.Befehl = teile[0];
                if (teile.Length > 1) z.Kanal = teile[1];
                return z;
            }

            // Tag-Werte: \s Leerzeichen, \: Semikolon, \\ Backslash, \r \n Zeilenenden.
            private static string Entmaskieren(string w)
            {
                if (w.IndexOf('\\') < 0) return w;
                var sb = new StringBuilder(w.Length);
                for (int i = 0; i < w.Length; i++)
                {
                    char c = w[i];
                    if (c != '\\') { sb.Append(c); continue; }
                    // A backslash at the very end stands for nothing and is dropped.
                    if (++i >= w.Length) break;
                    char n = w[i];
                    sb.Append(n == 's' ? ' ' : n == ':' ? ';' : n == 'r' ? '\r' : n == 'n' ? '\n' : n);
                }
                return sb.ToString();
            }
        }
    }
}

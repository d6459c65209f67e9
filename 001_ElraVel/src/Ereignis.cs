using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ElraVel
{
    /// <summary>
    /// Die Ereignisse, die von außen kommen (Eingangsschnittstelle der Zentrale).
    ///
    /// Ein Roh-Ereignis {typ, daten} wird geprüft und in die Form gebracht, die
    /// das Overlay versteht. Textfelder werden gesäubert und gekürzt, Emote-Bilder
    /// nur von erlaubten https-Hosts übernommen.
    ///
    /// Erlaubte Typen: chat, chat-loeschen, alert, szene.
    /// </summary>
    public static class Ereignis
    {
        /// <summary>Plattformen, die das Overlay darstellen kann.</summary>
        public static readonly string[] Plattformen = { "twitch", "youtube", "kick", "tiktok", "test" };

        /// <summary>Alert-Arten, die das Overlay kennt.</summary>
        public static readonly string[] AlertArten =
        {
            "follow", "sub", "resub", "geschenk", "raid", "bits",
            "superchat", "mitglied", "spende", "geschenk-tiktok",
            "kanalpunkte", "like", "teilen", "test"
        };

        public static readonly string[] Abzeichen = { "moderator", "abonnent", "vip", "broadcaster" };

        /// <summary>Hosts, von denen Emote-Bilder geladen werden dürfen (https).</summary>
        public static readonly string[] EmoteHosts =
        {
            "static-cdn.jtvnw.net", "yt3.ggpht.com", "files.kick.com"
        };

        /// <summary>Baut ein Chat-Ereignis.</summary>
        public static Dictionary<string, object> Chat(string id, string plattform, string name, string farbe,
            string text, List<string> abzeichen, List<Dictionary<string, object>> emotes = null)
        {
            return new Dictionary<string, object>
            {
                { "id", id },
                { "plattform", plattform },
                { "name", name },
                { "farbe", Json.Farbe(farbe) },
                { "text", text },
                { "abzeichen", abzeichen ?? new List<string>() },
                { "emotes", emotes ?? new List<Dictionary<string, object>>() }
            };
        }

        public static Dictionary<string, object> Emote(int von, int bis, string url)
        {
            return new Dictionary<string, object> { { "von", von }, { "bis", bis }, { "url", url } };
        }

        /// <summary>Baut ein Alert-Ereignis.</summary>
        public static Dictionary<string, object> Alert(string art, string plattform, string name,
            double? menge, int? monate, string text)
        {
            return Alert(art, plattform, name, menge, monate, text, null);
        }

        /// <summary>Alert-Aufbau mit Währung.</summary>
        public static Dictionary<string, object> Alert(string art, string plattform, string name,
            double? menge = null, int? monate = null, string text = null, string waehrung = null)
        {
            return new Dictionary<string, object>
            {
                { "art", art },
                { "plattform", plattform },
                { "name", name ?? "" },
                { "menge", menge },
                { "monate", monate },
                { "text", string.IsNullOrEmpty(text) ? null : text },
                // Nur gültige dreibuchstabige Währungskennungen, sonst null.
                { "waehrung", Waehrung(waehrung) }
            };
        }

        /// <summary>Normalisiert eine optional mitgelieferte Währungskennung (3 Großbuchstaben).</summary>
        public static string Waehrung(string w)
        {
            if (string.IsNullOrEmpty(w)) return null;
            w = w.Trim().ToUpperInvariant();
            return (w.Length == 3 && w.All(c => c >= 'A' && c <= 'Z')) ? w : null;
        }

        /// <summary>
        /// Prüft ein Roh-Ereignis und baut daraus ein Zentralen-Ereignis.
        /// Wirft bei fehlenden/ungültigen Feldern eine FormatException (Meldung für den
        /// Aufrufer, nicht für die Nutzerin). Unbekannte Felder werden ignoriert.
        /// </summary>
        public static Dictionary<string, object> Pruefen(Dictionary<string, object> roh, out string typ)
        {
            typ = Json.Str(roh, "typ");
            if (string.IsNullOrEmpty(typ))
                throw new FormatException(Sprache.T("Feld \"typ\" fehlt"));

            // Without a "daten" object the raw event itself is read as the data, so flat payloads
            // work too.
            var d = (Json.Hole(roh, "daten") as Dictionary<string, object>) ?? roh;

            switch (typ)
            {
                case "chat":
                {
                    var name = Text(d, "name", 40);
                    var text = Text(d, "text", 500);
                    if (string.IsNullOrEmpty(name))
                        throw new FormatException(Sprache.T("chat: \"name\" fehlt"));
                    if (string.IsNullOrEmpty(text))
                        throw new FormatException(Sprache.T("chat: \"text\" fehlt"));

                    // Fehlt die id, wird eine eigene vergeben.
                    var idVorher = Text(d, "id", 80);
                    // Generated ids look like "ext-" plus 12 hex digits, e.g. "ext-3f2a9c01b7de".
                    var id = string.IsNullOrEmpty(idVorher)
                        ? "ext-" + System.Guid.NewGuid().ToString("N").Substring(0, 12) : idVorher;

                    var abzeichen = new List<string>();
                    var rohAbz = Json.Hole(d, "abzeichen") as System.Collections.IEnumerable;
                    // A string is also IEnumerable; it is excluded so its characters are not read
                    // as badges.
                    if (rohAbz != null && !(rohAbz is string))
                    {
                        foreach (var eintrag in rohAbz)
                        {
                            // Only known badges are kept, each at most once, in the order
                            // received.
                            if (eintrag is string s && Abzeichen.Contains(s) && !abzeichen.Contains(s))
                                abzeichen.Add(s);
                        }
                    }

                    // Emotes vorsichtig: jedes braucht einen Bereich im Text und ein
                    // https-Bild auf einem erlaubten Host – sonst wird es leise ausgelassen.
                    var emotes = new List<Dictionary<string, object>>();
                    // Emote ranges are checked in text elements where a surrogate pair counts as
                    // one, so "a😀b" has length 3, not 4.
                    var textLaenge = new StringInfoLaenge(text).Laenge;
                    var rohEmotes = Json.Hole(d, "emotes") as System.Collections.IEnumerable;
                    if (rohEmotes != null && !(rohEmotes is string))
                    {
                        foreach (var eintrag in rohEmotes)
                        {
                            // At most 60 emotes are accepted; further entries are dropped without
                            // error.
                            if (emotes.Count >= 60) break;
                            var von = Json.Zahl(Json.Hole(eintrag, "von"));
                            var bis = Json.Zahl(Json.Hole(eintrag, "bis"));
                            var url = Json.Str(eintrag, "url");
                            if (!von.HasValue || !bis.HasValue) continue;
                            // Both bounds are inclusive: with length 3 the valid range is 0 to 2,
                            // and von may equal bis.
                            if (von.Value < 0 || bis.Value < von.Value || bis.Value >= textLaenge) continue;
                            if (!UrlErlaubt(url)) continue;
                            // Casting to int drops fractions, so 1.7 becomes 1.
                            emotes.Add(Emote((int)von.Value, (int)bis.Value, url));
                        }
                    }

                    return Chat(id, Plattform(d), name, Json.Str(d, "farbe"), text, abzeichen, emotes);
                }

                case "chat-loeschen":
                {
                    var aufgabe = new Dictionary<string, object>();
                    var dieId = Text(d, "id", 80);
                    var dieNutzerin = Text(d, "name", 40);
                    // An id takes precedence; the name is only used when no id is given. With
                    // neither, an empty task is returned.
                    if (!string.IsNullOrEmpty(dieId)) aufgabe["id"] = dieId;
                    else if (!string.IsNullOrEmpty(dieNutzerin)) aufgabe["name"] = dieNutzerin;
                    return aufgabe;
                }

                case "alert":
                {
                    var art = Json.Str(d, "art");
                    if (art == null || !AlertArten.Contains(art))
                        throw new FormatException(Sprache.T("alert: \"art\" muss eine von {0} sein",
                            string.Join(", ", AlertArten)));

                    var menge = Json.Zahl(Json.Hole(d, "menge"));
                    // Amounts that are not finite or lie outside 0 to 1e9 are dropped instead of
                    // rejecting the alert.
                    if (menge.HasValue && (double.IsNaN(menge.Value) || double.IsInfinity(menge.Value)
                                           || menge.Value < 0 || menge.Value > 1e9))
                        menge = null;

                    var monateRoh = Json.Zahl(Json.Hole(d, "monate"));
                    // Months outside 0 to 9999 become null; fractional values are truncated by the
                    // cast.
                    int? monate = (monateRoh.HasValue && monateRoh.Value >= 0 && monateRoh.Value < 10000)
                        ? (int?)monateRoh.Value : null;

                    var alert = Alert(art, Plattform(d), Text(d, "name", 40),
                        menge, monate, Text(d, "text", 300), Json.Str(d, "waehrung"));

                    // Zusätze nur für die Arten, die das Overlay dafür ausgelegt hat –
                    // weitere Felder würden im Overlay nur Rätsel aufgeben.
                    if (art == "geschenk-tiktok")
                    {
                        var diamanten = Grenzwert(Json.Hole(d, "diamanten"));
                        if (diamanten.HasValue) alert["diamanten"] = diamanten;
                    }
                    if (art == "like")
                    {
                        var zuwachs = Grenzwert(Json.Hole(d, "zuwachs"));
                        if (zuwachs.HasValue) alert["zuwachs"] = zuwachs;
                    }
                    return alert;
                }

                case "szene":
                {
                    // Null is mapped to an empty string so it fails the same check as an empty
                    // action.
                    var aktion = Text(d, "aktion", 40) ?? "";
                    // Only letters, digits and hyphens are allowed, e.g. "naechste-szene"; spaces
                    // or slashes are rejected.
                    if (aktion.Length == 0 || aktion.Any(c => !char.IsLetterOrDigit(c) && c != '-'))
                        throw new FormatException(Sprache.T("szene: \"aktion\" ungültig"));
                    return new Dictionary<string, object> { { "aktion", aktion } };
                }

                default:
                    // Unknown types are rejected, not ignored, unlike unknown fields.
                    throw new FormatException(Sprache.T("Unbekannter typ \"{0}\" (erlaubt: chat, chat-loeschen, alert, szene)", typ));
            }
        }

        /// <summary>Eine Zuwachsangabe im vollen Bereich 0 … 1 000 000 000.</summary>
        public static double? Grenzwert(object o)
        {
            var wert = Json.Zahl(o);
            // Same bounds as "menge": finite and from 0 to 1e9 inclusive, otherwise null.
            if (wert.HasValue && !double.IsNaN(wert.Value) && !double.IsInfinity(wert.Value)
                && wert.Value >= 0 && wert.Value <= 1e9)
                return wert;
            return null;
        }

        private static string Plattform(Dictionary<string, object> d)
        {
            var p = Json.Str(d, "plattform");
            // Unknown or missing platforms fall back to "test" instead of failing.
            return (p != null && Plattformen.Contains(p)) ? p : "test";
        }

        /// <summary>
        /// Erlaubt sind nur https-Verweise auf die bekannten Emote-Hosts.
        /// </summary>
        public static bool UrlErlaubt(string url)
        {
            if (url == null) return false;
            Uri u;
            // The host is compared in lower case and must match exactly; subdomains of the listed
            // hosts are not accepted.
            return Uri.TryCreate(url, UriKind.Absolute, out u)
                && u.Scheme == "https"
                && EmoteHosts.Contains(u.Host.ToLowerInvariant());
        }

        /// <summary>
        /// Holt ein Textfeld als String und säubert es (siehe <see cref="Saeubern"/>).
        /// </summary>
        public static string Text(Dictionary<string, object> d, string feld, int max)
        {
            object wert;
            if (!d.TryGetValue(feld, out wert) || wert == null) return null;
            // Non-string values such as numbers are turned into text with the invariant culture,
            // so 1.5 stays "1.5" on any locale.
            var roh = (wert as string) ?? Convert.ToString(wert, CultureInfo.InvariantCulture);
            return Saeubern(roh, max);
        }

        /// <summary>
        /// Chat-Text: jedes Steuerzeichen wird zu einem Leerzeichen, der Text wird auf
        /// <paramref name="max"/> Zeichen gekürzt, ohne ein Surrogat-Paar zu zerteilen.
        /// </summary>
        public static string ChatText(string s, int max)
        {
            if (s == null) return "";
            var b = new System.Text.StringBuilder(Math.Min(s.Length, max));
            foreach (var c in s)
            {
                // The limit counts UTF-16 code units, not visible characters.
                if (b.Length >= max) break;
                b.Append(char.IsControl(c) ? ' ' : c);
            }
            // A high surrogate left as the last unit after cutting would be a broken half pair, so
            // it is removed.
            if (b.Length > 0 && char.IsHighSurrogate(b[b.Length - 1])) b.Length--;
            return b.ToString().TrimEnd();
        }

        /// <summary>
        /// Steuerzeichen raus (Zeilenumbrüche und Tabs werden zu Leerzeichen – ein
        /// Overlay-Text ist kein Fließtext, aber einfache Trennungen dürfen bleiben),
        /// gekürzt auf <paramref name="max"/> Zeichen. Ein dabei abgeschnittenes
        /// Surrogat-Paar wird ganz entfernt.
        /// </summary>
        public static string Saeubern(string s, int max)
        {
            if (s == null) return null;
            var b = new System.Text.StringBuilder(Math.Min(s.Length, max));
            foreach (var c in s)
            {
                if (b.Length >= max) break;
                // Only newline and tab become spaces; other control characters, including carriage
                // return, are dropped.
                if (char.IsControl(c))
                {
                    if (c == '\n' || c == '\t') b.Append(' ');
                    continue;
                }
                b.Append(c);
            }
            if (b.Length > 0 && char.IsHighSurrogate(b[b.Length - 1])) b.Length--;   // kein halbes Paar
            // Trimming happens after cutting, so the result can be shorter than max; an
            // all-whitespace value becomes empty, not null.
            return b.ToString().Trim();
        }
    }

    /// <summary>Zählt Zeichen eines Strings (Surrogat-Paar = 1 Zeichen).</summary>
    public struct StringInfoLaenge
    {
        public readonly int Laenge;
        public StringInfoLaenge(string s)
        {
            int z = 0;
            for (int i = 0; i < s.Length; i++)
            {
                // A high surrogate without a following low surrogate counts as one character on
                // its own.
                if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])) i++;
                z++;
            }
            Laenge = z;
        }
    }
}

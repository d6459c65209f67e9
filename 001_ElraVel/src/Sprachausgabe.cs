/*
 * Turns alert dictionaries into short spoken sentences, renders them with an installed Windows
 * voice to WAV bytes, and keeps the bytes in a small in-memory cache that is read back by file
 * name. Vorbereiten reads settings through Einst and builds the sentence with TextFuer, which
 * cleans it with Bereinigen. It then calls Erzeugen on a thread-pool worker, stores the clip under
 * sperre and writes its path and duration into the alert before calling back. Holen later returns
 * the bytes for that file name. Sprache holds per-language tables keyed by the German text, with
 * English fallback and a set of missing keys, and Satz postpones translation until it is turned
 * into text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Speech.AudioFormat;
using System.Speech.Synthesis;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ElraVel
{
    public static class Sprachausgabe
    {
        /// <summary>
        /// MaxCache bounds how many clips stay cached; MaxMs caps a clip at 45 seconds, which at
        /// 22050 Hz 16-bit mono is 1,984,500 bytes.
        /// </summary>
        const int MaxCache = 40, MaxMs = 45000;
        /// <summary>
        /// Guards both cache and reihe, which must change together so that queue order stays the
        /// eviction order.
        /// </summary>
        static readonly object sperre = new object();
        static readonly Dictionary<string, byte[]> cache = new Dictionary<string, byte[]>();
        static readonly Queue<string> reihe = new Queue<string>();
        /// <summary>
        /// Exactly the 16 lowercase hex characters Vorbereiten produces, so Holen rejects every
        /// other name before touching the cache.
        /// </summary>
        static readonly Regex IdMuster = new Regex("^[0-9a-f]{16}$");
        static readonly Regex Link = new Regex(@"(https?://|www\.)\S+|\b\S+\.(com|de|net|org|tv|gg|io|ly|me|co|at|ch|info|xyz)(/\S*)?\b", RegexOptions.IgnoreCase);
        /// <summary>
        /// Letters directly followed by digits, such as "Cheer100"; these are blanked out of bits
        /// messages so the token is not read aloud.
        /// </summary>
        static readonly Regex Cheer = new Regex(@"\b[A-Za-z]+\d+\b");
        /// <summary>
        /// A character repeated four or more times; Bereinigen shortens such runs to three, so
        /// "soooooo" becomes "sooo".
        /// </summary>
        static readonly Regex Zeichen = new Regex(@"(.)\1{3,}");
        /// <summary>
        /// A word repeated three or more times in a row; it is cut to two, so "ha ha ha ha" becomes
        /// "ha ha".
        /// </summary>
        static readonly Regex Woerter = new Regex(@"\b(\w+)(\s+\1\b){2,}", RegexOptions.IgnoreCase);
        /// <summary>
        /// Everything except letters, digits, whitespace and the listed punctuation and currency
        /// signs, so emoji and other symbols turn into spaces.
        /// </summary>
        static readonly Regex Fremd = new Regex(@"[^\p{L}\p{N}\s\.,!\?;:'’\-€$£%&/()+]");
        static readonly Regex Leer = new Regex(@"\s{2,}");

        /// <summary>
        /// Settings supplier; Vorbereiten returns false while it is null.
        /// </summary>
        public static Func<Einstellungen> Einst;
        /// <summary>
        /// Last message from Erzeugen; it is set to null again after a successful synthesis.
        /// </summary>
        public static string Status { get; private set; }

        // Der Satz, den eine Ansage vorgelesen wird — rein aus Zutaten, ohne Zugriff auf
        // die Anzeige.
        public static string TextFuer(TtsEinst t, Dictionary<string, object> a, string sprache)
        {
            // Null means nothing is spoken; it is also returned for disabled categories, amounts
            // under a threshold, unknown kinds and empty results.
            if (t == null || !t.aktiv || a == null) return null;
            // Every language other than English gets German wording, since only "en" is tested.
            bool en = Sprache.Norm(sprache) == "en";
            string art = Json.Str(a, "art");
            string name = Ereignis.Saeubern(Json.Str(a, "name") ?? "", 40);
            string rest = Json.Str(a, "text") ?? "";
            // A missing or negative amount counts as 0, so any positive threshold suppresses it.
            double betrag = Math.Max(0, Json.Zahl(Json.Hole(a, "menge")) ?? 0);
            string ansage;
            switch (art)
            {
                case "spende":
                case "superchat":
                    if (!t.spenden || betrag < t.spendeAb) return null;
                    // Example: 5 with currency USD in English gives "Name donated 5 dollars".
                    ansage = en ? name + " donated " + Betrag(betrag, Json.Str(a, "waehrung"), true) : name + " spendet " + Betrag(betrag, Json.Str(a, "waehrung"), false);
                    break;
                case "bits":
                    if (!t.bits || betrag < t.bitsAb) return null;
                    ansage = en ? name + " cheered " + Zahl(betrag, true) + " bits" : name + " schickt " + Zahl(betrag, false) + " Bits";
                    rest = Cheer.Replace(rest, " ");
                    break;
                case "geschenk-tiktok":
                    if (!t.tiktok || betrag < t.tiktokAb) return null;
                    // For TikTok the text field holds the gift name; it is cleaned without blocked
                    // words, and rest is cleared afterwards so it is not spoken twice.
                    string was = Bereinigen(rest, null, 40);
                    // English always states a count of at least 1 ("sent 1 Rose"); German names
                    // the count only above 1, so 3 gives "schickt 3 mal Rose".
                    ansage = en ? name + " sent " + Zahl(Math.Max(1, betrag), true) + " " + (was.Length > 0 ? was : "gifts")
                                : name + " schickt " + (betrag > 1 ? Zahl(betrag, false) + " mal " : "") + (was.Length > 0 ? was : "ein Geschenk");
                    rest = "";
                    break;
                case "kanalpunkte":
                    if (!t.kanalpunkte) return null;
                    // Only the part after the first ": " is read; without that separator, or with
                    // nothing after it, the redemption is not announced.
                    int doppelpunkt = rest.IndexOf(": ", StringComparison.Ordinal);
                    rest = doppelpunkt >= 0 ? rest.Substring(doppelpunkt + 2) : "";
                    if (rest.Trim().Length == 0) return null;
                    ansage = name;
                    break;
                case "sub":
                case "resub":
                    // Subs are announced only when they carry a message.
                    if (!t.subs || rest.Trim().Length == 0) return null;
                    ansage = name;
                    break;
                default:
                    return null;
            }
            // The message is cleaned on its own and then again together with the name, so the
            // combined sentence also respects blocked words and maxZeichen.
            rest = Bereinigen(rest, t.gesperrt, t.maxZeichen);
            // With namenVorlesen off only the message is spoken, so a TikTok gift, whose rest is
            // empty, then ends up as null.
            string text = t.namenVorlesen ? ansage + (rest.Length > 0 ? ". " + rest : ".") : rest;
            text = Bereinigen(text, t.gesperrt, t.maxZeichen);
            return text.Length == 0 ? null : text;
        }

        // Was nicht gesprochen werden soll: Links, gesperrte Wörter, Zeichen-Brei,
        // und ein Satz, der länger als erlaubt ist.
        public static string Bereinigen(string s, string gesperrt, int max)
        {
            // Runs the shared sanitizer first with a 2000-character limit; null input becomes an
            // empty string.
            s = Ereignis.Saeubern(s ?? "", 2000) ?? "";
            s = Link.Replace(s, " ");
            s = Zeichen.Replace(s, "$1$1$1");
            s = Woerter.Replace(s, "$1 $1");
            s = Fremd.Replace(s, " ");
            foreach (var wort in (gesperrt ?? "").Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string w = wort.Trim();
                // Each entry is matched literally and case-insensitively at a word start and
                // swallows the letters and digits after it, so "spam" removes "Spammer" but not
                // "antispam".
                if (w.Length > 0) s = Regex.Replace(s, @"(?<![\p{L}\p{N}])" + Regex.Escape(w) + @"[\p{L}\p{N}]*", " ", RegexOptions.IgnoreCase);
            }
            s = Leer.Replace(s, " ").Trim();
            // Cuts at the last space before max if that space lies beyond half of max, otherwise
            // hard at max. With max 20 and a space at index 14 the text keeps 14 characters; with
            // a space only at 5 it keeps 20. Trailing separators are then stripped.
            if (s.Length > max)
            {
                int schnitt = s.LastIndexOf(' ', Math.Max(0, max - 1));
                s = s.Substring(0, schnitt > max / 2 ? schnitt : max).TrimEnd(',', ';', ':', '-', ' ');
            }
            return s;
        }
        /// <summary>
        /// Whole numbers print without decimals, others with up to two, using the language's
        /// separator: 2.5 becomes "2.5" in English and "2,5" in German.
        /// </summary>
        static string Zahl(double v, bool en) { return v.ToString(v == Math.Round(v) ? "0" : "0.##", en ? CultureInfo.GetCultureInfo("en-US") : CultureInfo.GetCultureInfo("de-DE")); }
        static string Betrag(double m, string waehrung, bool en)
        {
            // When Ereignis.Waehrung returns null, EUR is assumed; unknown codes are spaced out
            // letter by letter, so "JPY" becomes "J P Y" and is read as letters.
            string kuerzel = Ereignis.Waehrung(waehrung) ?? "EUR", einheit;
            switch (kuerzel)
            {
                case "EUR": einheit = en ? "euros" : "Euro"; break;
                case "USD": einheit = en ? "dollars" : "Dollar"; break;
                case "GBP": einheit = en ? "pounds" : "Pfund"; break;
                case "CHF": einheit = en ? "Swiss francs" : "Franken"; break;
                default: einheit = string.Join(" ", kuerzel.ToCharArray()); break;
            }
            return Zahl(m, en) + " " + einheit;
        }
        /// <summary>
        /// Returns display strings of the form "Name (culture)"; an empty list when the speech
        /// engine throws.
        /// </summary>
        public static List<string> Stimmen()
        {
            try
            {
                using (var s = new SpeechSynthesizer())
                    return s.GetInstalledVoices().Where(v => v.Enabled).Select(v => v.VoiceInfo.Name + " (" + v.VoiceInfo.Culture.Name + ")").ToList();
            }
            catch (Exception) { return new List<string>(); }
        }
        /// <summary>
        /// Undoes the Stimmen format by cutting at the last " (", so "A (x) (en-US)" gives "A (x)".
        /// </summary>
        public static string StimmenName(string anzeige)
        {
            if (string.IsNullOrEmpty(anzeige)) return "";
            int klammer = anzeige.LastIndexOf(" (", StringComparison.Ordinal);
            return klammer > 0 ? anzeige.Substring(0, klammer) : anzeige;
        }
        public static byte[] Erzeugen(string text, string stimme, int tempo, string sprache, out int ms)
        {
            ms = 0;
            if (string.IsNullOrWhiteSpace(text)) return null;
            try
            {
                using (var s = new SpeechSynthesizer())
                {
                    List<VoiceInfo> stimmen = s.GetInstalledVoices().Where(v => v.Enabled).Select(v => v.VoiceInfo).ToList();
                    string lang = Sprache.Norm(sprache);
                    // Voice choice: exact name first, then the first voice whose two-letter
                    // language matches, then any enabled voice.
                    VoiceInfo v = stimmen.FirstOrDefault(x => x.Name == stimme) ??
                                  stimmen.FirstOrDefault(x => x.Culture.TwoLetterISOLanguageName == lang) ??
                                  stimmen.FirstOrDefault();
                    if (v == null) { Status = Sprache.T("Keine Windows-Stimme installiert"); return null; }
                    s.SelectVoice(v.Name);
                    // Tempo is doubled and clamped to the engine's -10..10 range, so 3 gives 6 and
                    // 7 gives 10.
                    s.Rate = Math.Max(-10, Math.Min(10, tempo * 2));
                    s.Volume = 100;
                    using (var mem = new MemoryStream())
                    {
                        // This fixed format is what the byte limit, the duration and the Wav
                        // header below all assume.
                        s.SetOutputToAudioStream(mem, new SpeechAudioFormatInfo(22050, AudioBitsPerSample.Sixteen, AudioChannel.Mono));
                        s.Speak(text);
                        // Detaches the synthesizer from mem before its bytes are read.
                        s.SetOutputToNull();
                        byte[] daten = mem.ToArray();
                        const int maxBytes = 22050 * 2 * MaxMs / 1000;   // 16 Bit mono, höchstens MaxMs
                        // The limit is even, so truncation never leaves half a 16-bit sample.
                        if (daten.Length > maxBytes) Array.Resize(ref daten, maxBytes);
                        // 44100 bytes make one second here, so 88200 bytes give 2000 ms.
                        ms = (int)(daten.Length / 44100.0 * 1000);
                        Status = null;
                        return Wav(daten, 22050, 16, 1);
                    }
                }
            }
            catch (Exception e) { Status = Sprache.T("Sprachausgabe nicht möglich: {0}", e.Message); Protokoll.Schreibe("Sprachausgabe: " + e.Message); return null; }
        }
        /// <summary>
        /// Prefixes raw PCM with a 44-byte RIFF/WAVE header; the RIFF size 36 plus data length is
        /// the file length minus 8.
        /// </summary>
        static byte[] Wav(byte[] pcm, int rate, int bits, int kanaele)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                int blockAlign = kanaele * bits / 8;
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + pcm.Length);
                w.Write(Encoding.ASCII.GetBytes("WAVE"));
                w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16); w.Write((short)1); w.Write((short)kanaele);
                // Byte rate is rate times bytes per frame: 22050 × 2 = 44100 for the mono 16-bit
                // clips used here.
                w.Write(rate); w.Write(rate * blockAlign); w.Write((short)blockAlign); w.Write((short)bits);
                w.Write(Encoding.ASCII.GetBytes("data")); w.Write(pcm.Length);
                w.Write(pcm); w.Flush();
                return ms.ToArray();
            }
        }
        /// <summary>
        /// Returns true only when work was queued; fertig then runs on the worker after synthesis.
        /// The "tts" and "ttsMs" entries are only present when synthesis succeeded, so the alert
        /// should be read only after fertig.
        /// </summary>
        public static bool Vorbereiten(Dictionary<string, object> alert, Action fertig)
        {
            if (!Lizenz.Premium || Einst == null) return false;
            // Settings are read once here, and the worker uses this same snapshot.
            Einstellungen e = Einst();
            string text = TextFuer(e.tts, alert, e.sprache);
            if (text == null) return false;
            ThreadPool.QueueUserWorkItem(delegate (object zustand)
            {
                int ms;
                try
                {
                    byte[] wav = Erzeugen(text, e.tts.stimme, e.tts.tempo, e.sprache, out ms);
                    if (wav != null)
                    {
                        string id = Guid.NewGuid().ToString("N").Substring(0, 16);
                        lock (sperre)
                        {
                            // Once more than MaxCache ids are queued, the oldest are dropped, so a
                            // clip can vanish before anyone fetches it.
                            cache[id] = wav; reihe.Enqueue(id);
                            while (reihe.Count > MaxCache) cache.Remove(reihe.Dequeue());
                        }
                        alert["tts"] = "/tts/" + id + ".wav"; alert["ttsMs"] = ms;
                    }
                }
                catch (Exception ex) { Protokoll.Schreibe("Sprachausgabe: " + ex.Message); }
                fertig();
            });
            return true;
        }
        public static byte[] Holen(string datei)
        {
            // Expects a bare "<id>.wav" name with a lowercase, case-sensitive ending; anything
            // else gives null.
            if (datei == null || !datei.EndsWith(".wav", StringComparison.Ordinal)) return null;
            string id = datei.Substring(0, datei.Length - 4);
            if (!IdMuster.IsMatch(id)) return null;
            byte[] wav; lock (sperre) return cache.TryGetValue(id, out wav) ? wav : null;
        }
    }

    // ----------------------------------------------------------------------
    // Sprache der Bedienoberfläche. Die Schlüssel sind der deutsche Text. Fehlt ein
    // Schlüssel, gilt der englische Eintrag oder der deutsche Text — ein fehlender
    // Eintrag ist also nie leer, nur unübersetzt.
    // ----------------------------------------------------------------------
    public static class Sprache
    {
        /// <summary>
        /// Sprachen, Namen and Gebiete correspond index by index.
        /// </summary>
        public static readonly string[] Sprachen = { "de", "en", "es", "pt", "fr" };
        // Diese Namen sind landessprachig, weil man die eigene Sprache auch dann noch
        // erkennt, wenn die Oberfläche schon falsch steht.
        public static readonly string[] Namen = { "Deutsch", "English", "Español", "Português", "Français" };
        static readonly string[] Gebiete = { "de-DE", "en-US", "es-ES", "pt-BR", "fr-FR" };
        // Die Unterseiten der Webseite, die es in jeder Sprache gibt.
        static readonly string[] Webseiten = { "", "pro", "download", "vip", "design", "security", "guide", "refer", "buy", "thanks" };

        /// <summary>
        /// Volatile so that reads on other threads see the latest language.
        /// </summary>
        static volatile string aktuell = "de";
        static readonly Dictionary<string, Dictionary<string, string>> tabellen = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Maps each translated text back to its German key across all languages; on a clash the
        /// first language loaded (English) wins.
        /// </summary>
        static readonly Dictionary<string, string> de = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// German keys that had no entry; locked on every access because lookups may come from
        /// several threads.
        /// </summary>
        static readonly HashSet<string> fehlend = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Records "language: key" for every German key that appears twice; the later pair
        /// overwrites the earlier one.
        /// </summary>
        public static readonly List<string> Doppelt = new List<string>();
        public static event Action Geaendert;

        static Sprache()
        {
            Laden("en", SpracheEn.Paare);
            Laden("es", SpracheEs.Paare);
            Laden("pt", SprachePt.Paare);
            Laden("fr", SpracheFr.Paare);
        }
        static void Laden(string sprache, string[] p)
        {
            var tabelle = new Dictionary<string, string>(StringComparer.Ordinal);
            // Pairs alternate German key and translation; a trailing odd element is ignored.
            for (int i = 0; i + 1 < p.Length; i += 2)
            {
                if (tabelle.ContainsKey(p[i])) Doppelt.Add(sprache + ": " + p[i]);
                tabelle[p[i]] = p[i + 1];
                if (!de.ContainsKey(p[i + 1])) de[p[i + 1]] = p[i];
            }
            tabellen[sprache] = tabelle;
        }

        public static string Aktuell
        {
            get { return aktuell; }
            set
            {
                // Unknown codes become "de"; the event fires only on a real change, and exceptions
                // from handlers are swallowed.
                string sprache = Norm(value);
                if (sprache == aktuell) return;
                aktuell = sprache;
                Action geaendert = Geaendert;
                if (geaendert != null) try { geaendert(); } catch (Exception) { }
            }
        }
        public static bool Englisch
        {
            // True for every language other than German, not only English.
            get { return aktuell != "de"; }
        }

        public static string Norm(string s)
        {
            return Array.IndexOf(Sprachen, s) >= 0 ? s : "de";
        }
        // Die Sprache von Windows, sofern es sie hier gibt, sonst Englisch.
        public static string System()
        {
            try
            {
                string zwei = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                return Array.IndexOf(Sprachen, zwei) >= 0 ? zwei : "en";
            }
            catch (Exception) { return "en"; }
        }

        // Kultur zur Sprache der Oberfläche — für Trennzeichen, Datum, Zahlen.
        public static CultureInfo Kultur
        {
            // Math.Max guards an index of -1, although Norm keeps aktuell within Sprachen.
            get { return CultureInfo.GetCultureInfo(Gebiete[Math.Max(0, Array.IndexOf(Sprachen, aktuell))]); }
        }

        // 'merken' trägt einen fehlenden Schlüssel in die Fehlliste ein.
        static string Nachschlagen(string sprache, string schluessel, bool merken)
        {
            string text;
            // There is no "de" table, so every caller returns early for German before reaching
            // this lookup.
            if (tabellen[sprache].TryGetValue(schluessel, out text)) return text;
            if (merken) lock (fehlend) fehlend.Add(schluessel);
            // Ohne eigenen Eintrag gilt das Englische, sofern es dort einen gibt.
            return sprache != "en" && tabellen["en"].TryGetValue(schluessel, out text) ? text : null;
        }

        // Text nachschlagen. Der deutsche Programmtext bleibt Schlüssel; ist Deutsch
        // eingestellt, ändert T() nichts.
        public static string T(string text)
        {
            if (text == null || aktuell == "de") return text;
            return Nachschlagen(aktuell, text, true) ?? text;
        }

        // Text mit eingesetzten Werten — dieselben Platzhalter {0}, {1} in allen
        // Sprachen.
        public static string T(string text, params object[] werte)
        {
            string uebersetzt = T(text);
            if (werte == null || werte.Length == 0) return uebersetzt;
            // String arguments go through Weich so known words inserted into the sentence are
            // translated too; a malformed format string returns the unformatted text.
            try { return string.Format(CultureInfo.CurrentCulture, uebersetzt, werte.Select(w => w is string ? Weich((string)w) : w).ToArray()); }
            catch (FormatException) { return uebersetzt; }
        }

        // Ein Wert, der mitten im Satz steht und sein Wort selbst schon aus der Tabelle
        // bringt ("deaktiviert", "Warnung") — er wird in die eingestellte Sprache gebracht.
        public static string Weich(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            string schluessel;
            // The value may already be in another language; the reverse map leads it back to its
            // German key before the lookup in the current language.
            if (!de.TryGetValue(text, out schluessel)) schluessel = text;
            return aktuell == "de" ? schluessel : Nachschlagen(aktuell, schluessel, false) ?? text;
        }

        // Übersetzung in eine bestimmte Sprache — für Ausgaben, die an keine Sitzung
        // gebunden sind. Fehlt der Eintrag, bleibt der deutsche Text stehen.
        public static string In(string sprache, string deutsch)
        {
            string lang = Norm(sprache);
            if (lang == "de" || deutsch == null) return deutsch;
            return Nachschlagen(lang, deutsch, false) ?? deutsch;
        }

        // Ein zweisprachiger Text direkt im Quelltext. Für die übrigen Sprachen gilt der
        // Tabelleneintrag unter praefix + deutsch; fehlt er, wird er gemerkt und das
        // Englische gilt.
        public static string Paar(string deutsch, string englisch, string praefix = "")
        {
            if (aktuell == "de") return deutsch;
            if (aktuell == "en") return englisch;
            string uebersetzt;
            // The prefix keeps the same German text apart when it needs different translations in
            // different places.
            if (tabellen[aktuell].TryGetValue(praefix + deutsch, out uebersetzt)) return uebersetzt;
            lock (fehlend) fehlend.Add(praefix + deutsch);
            return englisch;
        }
        // Alle Fassungen eines Textes: die in der Sitzungssprache zuerst, dann die
        // deutsche, die englische und die aus den Tabellen der übrigen Sprachen.
        public static string[] Fassungen(string deutsch, string englisch, string praefix = "")
        {
            var f = new List<string> { Paar(deutsch, englisch, praefix), deutsch, englisch };
            string u;
            foreach (string lang in new[] { "es", "pt", "fr" })
                if (tabellen[lang].TryGetValue(praefix + deutsch, out u)) f.Add(u);
            // Distinct keeps first occurrences, so the session-language version stays first.
            return f.Distinct(StringComparer.Ordinal).ToArray();
        }

        // Webseite in der eingestellten Sprache. Deutsch nimmt den deutschen Pfad,
        // Englisch den englischen; die übrigen Sprachen bekommen ihren Präfix, wenn es
        // die Unterseite in jeder Sprache gibt.
        public static string Webseite(string deutscherPfad, string englischerPfad)
        {
            if (aktuell == "de") return "https://valderel.studio" + deutscherPfad;
            // Paths not under "/en" are used as given.
            if (aktuell == "en" || !englischerPfad.StartsWith("/en", StringComparison.Ordinal))
                return "https://valderel.studio" + englischerPfad;
            // Drops "/en", so "/en/guide#x" becomes "/guide#x" with subpage "guide" and is served
            // as "/fr/guide#x"; a bare "/en" gives the empty subpage, which is listed.
            string rest = englischerPfad.Substring(3);
            string unter = rest.TrimStart('/').Split('#', '?')[0];
            return Array.IndexOf(Webseiten, unter) < 0
                ? "https://valderel.studio" + englischerPfad
                : "https://valderel.studio/" + aktuell + rest;
        }

        public static List<string> Fehlend()
        {
            // Returns a sorted copy so callers can iterate it without holding the lock.
            lock (fehlend) return fehlend.OrderBy(s => s, StringComparer.Ordinal).ToList();
        }
        public static void FehlendLeeren() { lock (fehlend) fehlend.Clear(); }

        // Für Prüfungen
        public static IEnumerable<KeyValuePair<string, string>> Alle() { return tabellen["en"]; }
        public static IEnumerable<KeyValuePair<string, string>> Alle(string sprache) { return tabellen[sprache]; }
        public static bool Hat(string deutsch) { return tabellen["en"].ContainsKey(deutsch); }
    }

    // Ein Satz mit eingesetzten Werten, übersetzt erst im letzten Augenblick.
    public sealed class Satz
    {
        readonly string vorlage;
        readonly object[] werte;
        /// <summary>
        /// A null template becomes empty and null values an empty array.
        /// </summary>
        public Satz(string vorlage, params object[] werte) { this.vorlage = vorlage ?? ""; this.werte = werte ?? new object[0]; }
        public string Vorlage { get { return vorlage; } }
        /// <summary>
        /// Joins the template and invariant-formatted values with \x01, so equal sentences give
        /// equal keys whatever the UI language.
        /// </summary>
        public string Schluessel { get { return vorlage + "\x01" + string.Join("\x01", werte.Select(w => Convert.ToString(w, System.Globalization.CultureInfo.InvariantCulture))); } }
        /// <summary>
        /// Translation happens at each call, so the language set at that moment applies.
        /// </summary>
        public override string ToString() { return werte.Length == 0 ? Sprache.T(vorlage) : Sprache.T(vorlage, werte); }
    }
}

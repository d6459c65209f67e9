/*
 * Runs three audience features and reports each one's state to the overlay through
 * Zentrale.Senden: a timed chat vote between two to four designs, a tug-of-war between platforms
 * fed by support alerts and chat messages, and a stream level built from accumulated support
 * points. Each static class guards its fields with its own lock object and reads live settings
 * through an Einst delegate. Bursty updates (votes, points) re-arm a one-shot timer, so a burst
 * produces a single send after it pauses, while starting and ending send at once. Level points are
 * written to level.json and restored by Laden.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Globalization;

namespace ElraVel {
    /// <summary>„Welches Design als Nächstes?“ – Zuschauer stimmen im Chat (!1 bis !4);
    /// die Stimmen schieben die Design-Leiste weiter, und wenn die Zeit um ist, wechselt das Overlay selbst.</summary>
    public static class DesignWahl {
        /// <summary>
        /// Starten clamps the requested duration into this range, so 5 becomes 15 and 900 becomes
        /// 600 seconds.
        /// </summary>
        public const int MinSek = 15, MaxSek = 600;
        /// <summary>
        /// Read only when the switch timer is created, so a change affects the next finished vote,
        /// not one already waiting.
        /// </summary>
        public static int WechselNachMs = 4000;
        private static readonly object sperre = new object();
        private static readonly Random zufall = new Random();

        public static Func<Einstellungen> Einst;                // liefert das lebende Exemplar
        public static Action<Action<Einstellungen>> Aendern;    // ändert/merkt/sendet
        private static List<string> varianten = new List<string>();   // laufende Auswahl
        /// <summary>
        /// Keyed by the voter's Schluessel with a zero-based option index as value, so a repeated
        /// vote replaces the earlier one and each key counts once.
        /// </summary>
        private static readonly Dictionary<string, int> stimmen = new Dictionary<string, int>();
        private static DateTimeOffset? endetUm;
        private static string id;
        /// <summary>
        /// ende ends the vote automatically, verteilen batches progress sends, and wechsel delays
        /// applying the winning design.
        /// </summary>
        private static System.Threading.Timer ende, verteilen, wechsel;
        private static bool laeuft;

        public static bool Laeuft { get { lock (sperre) return laeuft; } }

        /// <summary>
        /// Timer callbacks run on thread-pool threads, where an escaping exception would go
        /// unhandled; this wrapper only logs its message instead.
        /// </summary>
        internal static void Sicher(System.Action a) {
            try { a(); } catch (Exception ex) { Protokoll.Schreibe("Community: " + ex.Message); }
        }

        // ---------- Chatbefehle ----------
        public static void Anbinden() {
            // Removing before adding keeps Anbinden repeatable: calling it twice still leaves
            // exactly one subscription.
            Befehle.Empfangen -= Befehl;
            Befehle.Empfangen += Befehl;
        }

        public static string Starten(IList<string> auswahl, int sek) {
            // Keeps only known variants, drops duplicates and preserves order; null becomes empty
            // and fails the count check. For example {"a","a","unknown"} reduces to ["a"] and
            // throws.
            var liste = (auswahl ?? new string[0]).Where(x => Array.IndexOf(Einstellungen.Varianten, x) >= 0).Distinct().ToList();
            if (liste.Count < 2 || liste.Count > 4) throw new ArgumentException(Sprache.T("Zwei bis vier Designs wählen"));
            if (liste.Any(x => !Lizenz.VarianteFrei(x))) throw new ArgumentException(Sprache.T("Nur mit {0} Pro", "ValdeRel"));
            sek = Math.Max(MinSek, Math.Min(MaxSek, sek));
            lock (sperre) {
                varianten = liste;
                stimmen.Clear();
                laeuft = true;
                // UTC ticks give every run a fresh id, so the graphic can tell a new vote from the
                // previous one.
                id = "gc-" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
                endetUm = DateTimeOffset.Now.AddSeconds(sek);
                // Starting again while a vote runs replaces the old end timer and clears the
                // votes, so the earlier run never ends on its own.
                if (ende != null) ende.Dispose();
                // One-shot timer; after at most 600000 ms it ends the vote with switching enabled.
                ende = new System.Threading.Timer(x => Sicher(() => Beenden(true)), null, sek * 1000, Timeout.Infinite);
            }
            Senden("start");
            return Sprache.T("Design-Wahl läuft ({0} s)", sek);
        }

        private static void Befehl(ChatBefehl b) {
            int nr;
            // NumberStyles.None accepts only plain digits, so signs, spaces or any other command
            // are ignored; "2" becomes option index 1.
            if (!int.TryParse(b.Befehl, NumberStyles.None, CultureInfo.InvariantCulture, out nr)) return;
            lock (sperre) {
                // Numbers beyond the current options are dropped, e.g. "4" while three designs are
                // offered.
                if (!laeuft || nr < 1 || nr > varianten.Count) return;
                stimmen[b.Schluessel] = nr - 1;
                // Das Nachbauen ist teuer – viele Stimmen hageln aber im Sekundentakt.
                // Darum wird gesammelt und einmal verteilt (so, wie das Tauziehen seine Grafik meldet).
                if (verteilen == null) verteilen = new System.Threading.Timer(x => Sicher(() => Senden("fortschritt")), null, Timeout.Infinite, Timeout.Infinite);
                // Each vote pushes the send 400 ms further out, so votes arriving less than 400 ms
                // apart delay the progress update until the chat pauses.
                verteilen.Change(400, Timeout.Infinite);
            }
        }

        /// <summary>Wie die Stimmen aktuell stehen (für die Chat-Antwort).</summary>
        public static int[] Zaehlen() {
            lock (sperre) {
                var z = new int[varianten.Count];
                // Indices outside the current option range are skipped rather than throwing.
                foreach (int v in stimmen.Values) if (v >= 0 && v < z.Length) z[v]++;
                return z;
            }
        }

        /// <summary>Zeit um – oder abgebrochen. Der Gewinner wird nach kurzer Pause zum neuen Design;
        /// nach dem Abbruch bleibt alles, wie es war.</summary>
        public static string Beenden(bool wechseln) {
            string sieger = null;
            lock (sperre) {
                // A second end, such as the timer firing after a manual end, only returns this
                // message.
                if (!laeuft) return Sprache.T("Keine Design-Wahl aktiv");
                laeuft = false;
                if (ende != null) { ende.Dispose(); ende = null; }
                // Stops a pending progress send so it cannot follow the final message.
                if (verteilen != null) verteilen.Change(Timeout.Infinite, Timeout.Infinite);
                // Zaehlen takes the same lock again; C# locks are reentrant on the owning thread,
                // so this does not deadlock.
                var z = Zaehlen();
                // mx stays 0 when nobody voted, which leaves sieger null and keeps the design.
                int mx = z.Length == 0 ? 0 : z.Max();
                if (wechseln && mx > 0) {
                    // Bei Gleichstand entscheidet der Zufall – kein Design wird bevorzugt.
                    var tops = Enumerable.Range(0, z.Length).Where(i => z[i] == mx).ToList();
                    sieger = varianten[tops[zufall.Next(tops.Count)]];
                }
            }
            // The end is announced whether or not there is a winner; Objekt maps an abort to the
            // graphic's "ende" phase.
            Senden(wechseln ? "ende" : "abgebrochen", sieger);
            if (sieger != null && Aendern != null) {
                // Erst zusehen, wie der Balken auffüllt – dann blitzt der neue Look auf.
                var s = sieger;
                lock (sperre) {
                    // Disposing a pending switch makes only the latest winner take effect.
                    if (wechsel != null) wechsel.Dispose();
                    // The delegate is captured now, so the delayed call uses the Aendern that was
                    // set when the vote ended.
                    var ae = Aendern;
                    wechsel = new System.Threading.Timer(delegate {
                        // Per its field comment, Aendern also stores and broadcasts the changed
                        // settings; errors here are logged under their own prefix.
                        try { ae(x => x.variante = s); } catch (Exception ex) { Protokoll.Schreibe("Design-Wahl: " + ex.Message); }
                    }, null, WechselNachMs, Timeout.Infinite);
                }
                return Sprache.T("Gewonnen: {0}", Name(sieger));
            }
            return wechseln ? Sprache.T("Keine Stimmen – das Design bleibt") : Sprache.T("Design-Wahl abgebrochen");
        }

        public static string Name(string variante) {
            int i = Array.IndexOf(Einstellungen.Varianten, variante);
            // Falls back to the raw variant id when it is unknown or has no entry in the names
            // table.
            return i < 0 || i >= ObsSteuerpult.VariantenNamen.Length ? variante : Sprache.T(ObsSteuerpult.VariantenNamen[i]);
        }

        /// <summary>Der Stand für die Grafik.</summary>
        public static Dictionary<string, object> Objekt(string phase, string sieger) {
            // Counts are taken first; both Zaehlen and the dictionary below index by the same
            // option order.
            var z = Zaehlen(); bool weg;
            lock (sperre) {
                // "ende" maps to status COMPLETED, "abgebrochen" to phase "ende" with TERMINATED,
                // and every other phase to ACTIVE.
                weg = phase == "abgebrochen";
                // „abgebrochen“ gibt es in der Grafik nicht – sie kennt „ende“ (= die Leiste räumt sich weg).
                return new Dictionary<string, object> {
                    { "phase", weg ? "ende" : phase },
                    { "id", id },
                    { "titel", Sprache.T("Welches Design als Nächstes?") },
                    { "optionen", varianten.Select((v, i) => (object)new Dictionary<string, object> {
                        { "id", v }, { "titel", "!" + (i + 1) + " " + Name(v) }, { "stimmen", z[i] } }).ToList() },
                    { "endetUm", endetUm.HasValue ? Json.Zeit(endetUm.Value) : null },
                    { "status", weg ? "TERMINATED" : phase == "ende" ? "COMPLETED" : "ACTIVE" },
                    { "quelle", "chat" },
                    { "sieger", sieger },
                    { "zweck", "design" }
                };
            }
        }

        private static void Senden(string phase, string sieger = null) { Zentrale.Senden("umfrage", Objekt(phase, sieger)); }

        /// <summary>Was die Vorschau gerade anzeigen soll (auf Anfrage, nicht im Takt).</summary>
        public static Dictionary<string, object> Laufend() { return Laeuft ? Objekt("fortschritt", null) : null; }
    }

    #region tauziehen
    public class TauziehenEinst {
        /// <summary>
        /// Starten walks this array, so the sides always appear in this order whatever order the
        /// settings list uses.
        /// </summary>
        public static readonly string[] Teams = { "twitch", "youtube", "kick", "tiktok" };
        public List<string> plattformen = new List<string> { "twitch", "tiktok" };   // die Seiten auf dem Seil
        /// <summary>
        /// dauerMin 0 creates no end timer and no end time; the round then runs until Beenden is
        /// called.
        /// </summary>
        public int dauerMin = 10, chatSek = 15;             // dauerMin 0 = bleibt offen, bis es beendet wird
        public double chatPunkte = 0.2;                     // 0 = nur echte Spendenbeträge zählen
        public string titel = "";
    }

    /// <summary>„Welche Plattform zieht am stärksten?“ – Spenden verstärken ihre eigene Seite,
    /// Chatnachrichten schieben ein wenig an.</summary>
    public static class Tauziehen {
        public static Func<Einstellungen> Einst;            // die Einstellungen des Streams
        private static readonly object sperre = new object();
        private static bool laeuft;
        private static Dictionary<string, double> punkte = new Dictionary<string, double>();
        private static DateTimeOffset? endetUm;
        private static string sieger, titel;
        private static System.Threading.Timer ende, verteilen;

        public static bool Laeuft { get { lock (sperre) return laeuft; } }

        public static string Starten() {
            // Without an Einst delegate the defaults apply, which yields twitch against tiktok.
            var e = (Einst != null ? Einst() : new Einstellungen()).tauziehen;
            // Unknown names and duplicates in the settings fall away, e.g.
            // ["tiktok","twitch","foo","tiktok"] gives ["twitch","tiktok"].
            var seiten = TauziehenEinst.Teams.Where(e.plattformen.Contains).ToList();
            if (seiten.Count < 2) throw new ArgumentException(Sprache.T("Mindestens zwei Plattformen wählen"));
            lock (sperre) {
                laeuft = true; sieger = null; titel = e.titel;
                // Every start resets all sides to zero points and clears the previous winner.
                punkte = seiten.ToDictionary(x => x, x => 0d);
                endetUm = e.dauerMin > 0 ? (DateTimeOffset?)DateTimeOffset.Now.AddMinutes(e.dauerMin) : null;
                if (ende != null) ende.Dispose();
                ende = e.dauerMin > 0 ? new System.Threading.Timer(x => DesignWahl.Sicher(() => Beenden()), null, e.dauerMin * 60000, Timeout.Infinite) : null;
            }
            // Start is sent immediately instead of through the batching timer.
            Melden(true);
            return Sprache.T("Tauziehen gestartet");
        }

        /// <summary>Schluss: das Tau bleibt stehen, der Sieger kommt in die Stream-Geschichte.</summary>
        public static string Beenden() {
            List<string> tops;
            lock (sperre) {
                if (!laeuft) return Sprache.T("Kein Tauziehen aktiv");
                laeuft = false;
                if (ende != null) { ende.Dispose(); ende = null; }
                double mx = punkte.Count == 0 ? 0 : punkte.Values.Max();
                // tops holds every side that reached the maximum, which is how a tie is detected.
                tops = punkte.Where(x => x.Value == mx).Select(x => x.Key).ToList();
                // A winner needs a unique maximum above zero: {twitch:3, tiktok:3} or all zeros
                // give no winner.
                sieger = mx > 0 && tops.Count == 1 ? tops[0] : null;     // Gleichstand = keiner
            }
            Melden(true);
            // Only a clear winner is recorded in the stream story, under its display name.
            if (sieger != null) StreamStory.Merken("tauziehen", PlattformName(sieger));
            return sieger == null ? Sprache.T("Unentschieden") : Sprache.T("Gewonnen: {0}", PlattformName(sieger));
        }

        public static string PlattformName(string p) {
            return p == "twitch" ? "Twitch" : p == "youtube" ? "YouTube" : p == "kick" ? "Kick" : p == "tiktok" ? "TikTok" : p;
        }

        /// <summary>Echte Spenden füllen die Seite ihrer Plattform.</summary>
        public static void Alert(Dictionary<string, object> a) {
            // Alerts arrive even when no round runs; Dazu then drops the points.
            if (!Lizenz.Premium || Einst == null) return;
            var betrag = Unterstuetzung.Punkte(Einst().punkte, a);
            // A missing or unlisted platform is ignored by Dazu, so its support counts for no
            // side.
            if (betrag > 0) Dazu(Json.Str(a, "plattform"), betrag);
        }

        /// <summary>Jede Chatnachricht schiebt ein wenig an – je Nutzer höchstens alle chatSek Sekunden.</summary>
        public static void Chat(Dictionary<string, object> chat) {
            if (!Lizenz.Premium || Einst == null || !Laeuft) return;
            var t = Einst().tauziehen;
            // Lowercasing makes case variants of one name share a cooldown.
            string p = Json.Str(chat, "plattform"), nutzer = (Json.Str(chat, "name") ?? "").ToLowerInvariant();
            // The throttle key combines platform and name, so the same name on two platforms is
            // limited separately by chatSek.
            if (t.chatPunkte <= 0 || nutzer.Length == 0 || !Befehle.Erlaubt("tauziehen", p + ":" + nutzer, t.chatSek)) return;
            Dazu(p, t.chatPunkte);
        }

        public static void Dazu(string plattform, double p) {
            lock (sperre) {
                if (!laeuft || plattform == null || !punkte.ContainsKey(plattform)) return;
                // Rounding to two decimals stops drift from repeated small steps: three times 0.2
                // stays 0.6.
                punkte[plattform] = Math.Round(punkte[plattform] + p, 2);
            }
            // Point changes use the delayed path, which waits 300 ms after the last change.
            Melden(false);
        }

        /// <summary>Start und Ende werden sofort gemeldet, Punkte sammeln sich kurz –
        /// sonst ruft ein Chat, der in Salven schreibt, das Overlay im Sekundentakt auf den Plan.</summary>
        private static void Melden(bool sofort) {
            // An immediate send bypasses the timer; a send already pending from earlier points may
            // still follow it.
            if (sofort) { Zentrale.Senden("tauziehen", Objekt()); return; }
            lock (sperre) {
                if (verteilen == null) verteilen = new System.Threading.Timer(x => DesignWahl.Sicher(() => Zentrale.Senden("tauziehen", Objekt())), null, Timeout.Infinite, Timeout.Infinite);
                verteilen.Change(300, Timeout.Infinite);
            }
        }

        public static Dictionary<string, object> Objekt() {
            lock (sperre) {
                return new Dictionary<string, object> {
                    { "laeuft", laeuft },
                    { "endetUm", endetUm.HasValue ? Json.Zeit(endetUm.Value) : null },
                    { "titel", titel ?? "" },
                    { "teams", punkte.Select(x => (object)new Dictionary<string, object> { { "plattform", x.Key }, { "punkte", x.Value } }).ToList() },
                    { "sieger", sieger },
                    { "jetzt", Json.Zeit(DateTimeOffset.Now) }
                };
            }
        }
        /// <summary>
        /// Returns a copy, so callers can read it without holding the lock.
        /// </summary>
        public static Dictionary<string, double> Punkte { get { lock (sperre) return new Dictionary<string, double>(punkte); } }
    }
    #endregion

    #region Level
    /// <summary>Punkte aus Unterstützung lassen deinen Stream aufsteigen (Stufe 1 bis 5).</summary>
    public class LevelEinst {
        public bool aktiv;
        /// <summary>
        /// Four thresholds cover the steps to levels 2 through 5 and must rise, because Stufe stops
        /// at the first one not reached.
        /// </summary>
        public List<double> schwellen = new List<double> { 10, 30, 60, 100 };   // Punkte je Aufstieg: 1→2, 2→3, 3→4, 4→5
    }

    public static class StreamLevel {
        public static Func<Einstellungen> Einst;
        private static readonly object sperre = new object();
        private static double xp;
        /// <summary>
        /// Last level reported to the overlay; Melden compares against it to detect a fresh
        /// level-up.
        /// </summary>
        private static int gemeldet = 1;

        private static string Datei { get { return Path.Combine(Speicher.Ordner, "level.json"); } }

        /// <summary>Aus den Schwellen und den Punkten einer Sitzung wird eine Stufe (1–5).</summary>
        public static int Stufe(List<double> schwellen, double punkte) {
            int stufe = 1;
            // With [10,30,60,100] and 45 points, 10 and 30 are passed and 60 stops the loop,
            // giving level 3.
            foreach (double s in schwellen) { if (punkte >= s) stufe++; else break; }
            // Extra thresholds cannot push the result past level 5.
            return Math.Min(5, stufe);
        }

        public static void Alert(Dictionary<string, object> a) {
            if (!Lizenz.Premium || Einst == null) return;
            var e = Einst();
            if (!e.level.aktiv) return;
            double p = Unterstuetzung.Punkte(e.punkte, a);
            if (p <= 0) return;
            // Rounded like the tug-of-war points to avoid floating drift.
            lock (sperre) xp = Math.Round(xp + p, 2);
            Melden();
        }

        /// <summary>Ein neuer Stream: der Fortschritt beginnt bei Stufe 1.</summary>
        public static void SitzungNeu() { lock (sperre) { xp = 0; gemeldet = 1; } Melden(); }

        /// <summary>Nach jedem Alert aufrufen – das Overlay erfährt Stufe und Fortschritt,
        /// und ein frischer Aufstieg wird in der Stream-Geschichte vermerkt.</summary>
        public static void Melden() {
            var obj = Objekt();
            // Only a rise over the last reported level counts as a level-up; a drop, for example
            // after raising thresholds, just updates gemeldet silently.
            int stufe; lock (sperre) { stufe = (int)obj["stufe"]; obj["aufstieg"] = stufe > gemeldet; gemeldet = stufe; }
            if ((bool)obj["aufstieg"]) StreamStory.Merken("level", obj["stufe"].ToString());
            // Saved on every report, so SitzungNeu also writes zero points to disk.
            Speichern();
            Zentrale.Senden("level", obj);
        }

        public static Dictionary<string, object> Objekt() {
            var e = Einst != null ? Einst() : new Einstellungen();
            var s = e.level.schwellen;
            lock (sperre) {
                // When the feature is off or not licensed, the overlay sees level 1 whatever the
                // stored points are.
                bool an = e.level.aktiv && Lizenz.Premium;
                int stufe = an ? Stufe(s, xp) : 1;
                return new Dictionary<string, object> {
                    { "aktiv", an }, { "stufe", stufe }, { "xp", xp },
                    { "von", stufe <= 1 ? 0.0 : s[stufe - 2] },                       // Schwelle, gegen die sich der Balken füllt
                    { "bis", stufe >= 5 ? null : (object)s[stufe - 1] },              // nächste Schwelle (null = ganz oben)
                    { "aufstieg", false }
                };
            }
        }

        public static double Xp { get { lock (sperre) return xp; } }

        public static void Laden() {
            try {
                // Speicher.Aus disables both loading and saving.
                if (Speicher.Aus || !File.Exists(Datei)) return;
                var o = Json.Objekt(File.ReadAllText(Datei, System.Text.Encoding.UTF8));
                var e = Einst != null ? Einst() : new Einstellungen();
                // Stored points are clamped to 0..1e9 and a missing value counts as 0; gemeldet is
                // set to the restored level so loading does not announce a level-up.
                lock (sperre) { xp = Math.Max(0, Math.Min(1e9, Json.Zahl(Json.Hole(o, "xp")) ?? 0)); gemeldet = Stufe(e.level.schwellen, xp); }
            } catch (Exception ex) { Protokoll.Schreibe("Level laden: " + ex.Message); }
        }

        private static void Speichern() {
            if (Speicher.Aus) return;
            try {
                Directory.CreateDirectory(Speicher.Ordner);
                double v; lock (sperre) v = xp;
                // UTF8Encoding(false) writes the file without a byte-order mark.
                File.WriteAllText(Datei, Json.Text(new Dictionary<string, object> { { "xp", v } }), new System.Text.UTF8Encoding(false));
            } catch (Exception ex) { Protokoll.Schreibe("Level speichern: " + ex.Message); }
        }
    }
    #endregion
}

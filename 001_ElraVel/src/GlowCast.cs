/*
 * Stores one access record (channel, broadcaster id, token) in kick.json, and keeps a memory copy
 * that is used instead of the file when Speicher.Aus is set. Legacy remembers returning viewers by
 * platform and name. It counts one stream per session start, adds chat messages and alert points,
 * and sends stream-count anniversaries and replies to the commands treue, vergessen and mitmachen
 * through Zentrale.Senden. Its people map and its blocklist of SHA-256 check values share one lock
 * and are written to zuschauer.json a few seconds after changes. AlertSteuerung keeps the most
 * recent alerts in memory for replay, sends skip, clear, pause and resume actions, and raises
 * Geaendert so listeners can refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Effects;

namespace ElraVel
{
    /// <summary>
    /// Plain data for one connected channel; the static members manage the single stored record.
    /// </summary>
    public class KickZugang
    {
        public string Kanal;
        public string BroadcasterId;
        public string Token;
        public DateTime VerbundenUtc;

        /// <summary>
        /// Last record given to Speichern, or null after Loeschen; Laden returns it instead of
        /// reading the file while Speicher.Aus is set.
        /// </summary>
        static KickZugang imSpeicher;

        static string Datei => Path.Combine(Speicher.Ordner, "kick.json");

        /// <summary>Reiner Inhalt der Zugangsdatei.</summary>
        public static string Inhalt(KickZugang z)
        {
            // The token is written only after ObsSpeicher.Verschluesseln, and the time in
            // round-trip "o" format, so AusInhalt can read both back culture-independently.
            return Json.Text(new Dictionary<string, object>
            {
                { "kanal", z.Kanal },
                { "broadcasterId", z.BroadcasterId },
                { "tokenDpapi", ObsSpeicher.Verschluesseln(z.Token) },
                { "verbundenUtc", z.VerbundenUtc.ToString("o", CultureInfo.InvariantCulture) }
            });
        }

        public static KickZugang AusInhalt(string text)
        {
            var a = Json.Objekt(text);
            // When decryption gives null or empty, the whole record is discarded and null is
            // returned, so callers never receive a record without a token.
            var token = ObsSpeicher.Entschluesseln(Json.Str(a, "tokenDpapi"));
            if (string.IsNullOrEmpty(token))
                return null;
            // A missing or unparsable time becomes DateTime.MinValue. AssumeUniversal with
            // AdjustToUniversal treats an offset-free string as UTC and converts one with an
            // offset to UTC.
            DateTime verbunden;
            return new KickZugang
            {
                Kanal = Json.Str(a, "kanal") ?? "",
                BroadcasterId = Json.Str(a, "broadcasterId") ?? "",
                Token = token,
                VerbundenUtc = DateTime.TryParse(Json.Str(a, "verbundenUtc"),
                    CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out verbunden) ? verbunden : DateTime.MinValue
            };
        }

        public static KickZugang Laden()
        {
            if (Speicher.Aus)
                return imSpeicher;
            // A missing file and any read, parse or decryption exception all give null, so callers
            // see no connection in each case.
            try
            {
                return File.Exists(Datei) ? AusInhalt(File.ReadAllText(Datei, System.Text.Encoding.UTF8)) : null;
            }
            catch (Exception) { return null; }
        }

        public static void Speichern(KickZugang z)
        {
            // The memory copy is updated before the Speicher.Aus check, so it stays current in
            // both modes, even when the file write below fails.
            imSpeicher = z;
            if (Speicher.Aus) return;
            try
            {
                Directory.CreateDirectory(Speicher.Ordner);
                // The record is written to a .tmp file first and then swapped in with
                // File.Replace, or moved when no file exists yet. An interrupted write therefore
                // leaves the previous kick.json in place. UTF8Encoding(false) writes no byte-order
                // mark.
                string tmp = Datei + ".tmp";
                File.WriteAllText(tmp, Inhalt(z), new System.Text.UTF8Encoding(false));
                if (File.Exists(Datei))
                    File.Replace(tmp, Datei, null);
                else
                    File.Move(tmp, Datei);
            }
            catch (Exception ex) { Protokoll.Schreibe("Kick-Zugang speichern: " + ex.Message); }
        }

        public static void Loeschen()
        {
            // The memory copy is cleared first; failures to delete the file are ignored.
            imSpeicher = null;
            if (Speicher.Aus) return;
            try
            {
                if (File.Exists(Datei))
                    File.Delete(Datei);
            }
            catch (Exception) { }
        }
    }

    // ===== Legacy Mode ====================================================
    //   Zuschauerinnen, die wiederkommen, werden sichtbar: wie oft jemand im
    //   Chat geschrieben hat, Punkte, die erste Zuschauung. Dazu Jubiläen —
    //   der wievielte Stream einer Person, live ins Bild, einmal je Sitzung.
    //
    //   DATENSCHUTZ: Name und Zähler bleiben auf dem eigenen Rechner. Der
    //   Vergessen-Befehl ist dauerhaft: gesperrt wird nur ein Prüfwert.
    /// <summary>Legacy-Einstellungen (Teil von Einstellungen).</summary>
    public class LegacyEinst
    {
        /// <summary>
        /// Off by default. A jubilaeen entry is reported only when a viewer's stream count equals
        /// it exactly, so 11 never triggers 10.
        /// </summary>
        public bool aktiv;
        public List<int> jubilaeen = new List<int> { 10, 25, 50, 100, 250, 500 };
    }

    /// <summary>Eine gemerkte Zuschauerin bzw. ein gemerkter Zuschauer.</summary>
    public class Zuschauer
    {
        public string name = "";
        public string plattform = "";
        /// <summary>
        /// erst and zuletzt hold Json.Zeit strings. zuletzt is compared ordinally to pick eviction
        /// victims, and erst breaks ranking ties. sitzung is the SitzungsKennung of the last
        /// session counted.
        /// </summary>
        public string erst;
        public string zuletzt;
        public int streams;
        public long nachrichten;
        public double punkte;
        public string sitzung = "";
    }

    /// <summary>
    /// Merkt wiederkehrende Zuschauer, zählt ihre Sitzungen und meldet Jubiläen.
    /// </summary>
    public static class Legacy
    {
        /// <summary>
        /// Guards personen, gesperrt and the creation of the save timer.
        /// </summary>
        static readonly object sperre = new object();
        /// <summary>
        /// Keys come from Schluessel. gesperrt holds only 64-character hex check values, never
        /// names.
        /// </summary>
        static Dictionary<string, Zuschauer> personen = new Dictionary<string, Zuschauer>();
        static HashSet<string> gesperrt = new HashSet<string>();
        /// <summary>
        /// While Einst is null, Aktiv is false, so Chat and Alert return before Erfassen invokes
        /// it.
        /// </summary>
        public static Func<Einstellungen> Einst;
        static Timer speicherTimer;
        /// <summary>
        /// Upper bound on remembered people. It applies when a new person is added and when the
        /// file is loaded.
        /// </summary>
        public const int Max = 20000;

        static string Datei => Path.Combine(Speicher.Ordner, "zuschauer.json");
        public static void Anbinden()
        {
            // Removing before adding means repeated calls leave exactly one subscription.
            Befehle.Empfangen -= Befehl;
            Befehle.Empfangen += Befehl;
        }
        /// <summary>Aktiv? Ein-Schalter und Premium-Lizenz — ohne beides
        /// wird weder gemerkt noch gezeichnet noch ausgegeben.</summary>
        static bool Aktiv
        {
            get
            {
                var e = Einst != null ? Einst() : null;
                // All three are needed: settings present, the switch on, and Lizenz.Premium.
                return e != null && e.legacy.aktiv && Lizenz.Premium;
            }
        }

        /// <summary>Der Prüfwert aus dem internen Schlüssel — so steht
        /// auf der Sperrliste kein Name.</summary>
        public static string Pruefwert(string schluessel)
        {
            // SHA-256 over the UTF-8 bytes of a fixed prefix plus the key, printed as 64 lowercase
            // hex characters without dashes. The same key always yields the same value, so a
            // blocked person is recognised without the name being stored.
            using (var h = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(
                        h.ComputeHash(System.Text.Encoding.UTF8.GetBytes("GlowCast.Legacy|" + schluessel)))
                    .Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// A null platform becomes "test". The name is trimmed and lower-cased invariantly, so
        /// platform "p" with "Anna " and with "anna" both give "p:anna".
        /// </summary>
        static string Schluessel(string plattform, string name)
            => (plattform ?? "test") + ":" + (name ?? "").Trim().ToLowerInvariant();

        static string SitzungsKennung()
        {
            var start = Zentrale.Sitzung.Start;
            // Without a started session the result is "0", so all activity outside a session
            // counts as one shared session.
            return start == null ? "0" : start.Value.UtcTicks.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Merken und Sitzung zählen; gibt die Stream-Zahl zurück,
        /// wenn sie mit dieser Sitzung ein Jubiläum ist, sonst 0.</summary>
        static int Erfassen(string plattform, string name, bool nachricht, double punkte, out Zuschauer z)
        {
            // Blank names and the "test" platform return 0 before any lookup. A blocked check
            // value also returns 0 and changes nothing.
            z = null;
            name = (name ?? "").Trim();
            if (name.Length == 0 || plattform == "test")
                return 0;
            string schluessel = Schluessel(plattform, name);
            Einstellungen e = Einst();
            int jubi = 0;
            lock (sperre)
            {
                if (gesperrt.Contains(Pruefwert(schluessel)))
                    return 0;
                if (!personen.TryGetValue(schluessel, out z))
                {
                    // At the cap, Count - Max + 1 entries with the oldest zuletzt are removed.
                    // With 20000 entries, one is removed to make room for the newcomer.
                    if (personen.Count >= Max)
                        // Die längste Zeit unbeachtete Einträge gehen zuerst.
                        foreach (var alt in personen.OrderBy(x => x.Value.zuletzt, StringComparer.Ordinal)
                                     .Take(personen.Count - Max + 1).Select(x => x.Key).ToList())
                            personen.Remove(alt);
                    z = new Zuschauer { name = Ereignis.Saeubern(name, 40), plattform = plattform, erst = Json.Zeit(DateTimeOffset.Now) };
                    personen[schluessel] = z;
                }
                // The display name is refreshed on every contact, trimmed and passed through
                // Ereignis.Saeubern with limit 40. Points are rounded to two decimals after
                // adding.
                z.name = Ereignis.Saeubern(name, 40);
                z.zuletzt = Json.Zeit(DateTimeOffset.Now);
                if (nachricht)
                    z.nachrichten++;
                z.punkte = Math.Round(z.punkte + punkte, 2);
                string kennung = SitzungsKennung();
                // Streams grow only when the session changes. With jubilaeen containing 10, a
                // viewer at 9 whose first message arrives in a new session reaches 10 and gets 10
                // back. A second message in the same session finds sitzung equal and gets 0.
                if (z.sitzung != kennung)
                {
                    z.sitzung = kennung;
                    z.streams++;
                    if (e.legacy.jubilaeen.Contains(z.streams))
                        jubi = z.streams;
                }
                // Called while holding sperre; SpaeterSpeichern takes the same lock again, which
                // the Monitor allows on the same thread.
                SpaeterSpeichern();
            }
            return jubi;
        }

        /// <summary>Eine Chatnachricht: merken, ohne Befehle.
        /// Ein Jubiläum erscheint einmal je Sitzung.</summary>
        public static void Chat(Dictionary<string, object> chat)
        {
            if (!Aktiv)
                return;
            // Messages that Befehle.Lesen recognises as a command are not counted as chat.
            if (Befehle.Lesen(chat) != null)
                return;
            Zuschauer z;
            int jubi = Erfassen(Json.Str(chat, "plattform"), Json.Str(chat, "name"), true, 0, out z);
            if (jubi > 0)
                Jubilaeum(z, jubi);
        }

        /// <summary>Ein Alert: Punkte zählen beim Merken mit. Ein
        /// Test-Alert wird nie gemerkt.</summary>
        public static void Alert(Dictionary<string, object> a)
        {
            // Only a boxed true under "test" skips the alert; a missing key or false continues.
            if (!Aktiv || Json.Hole(a, "test") as bool? == true)
                return;
            // Points come from the configured points settings through Unterstuetzung.Punkte; the
            // alert adds points but not a message.
            double punkte = Unterstuetzung.Punkte(Einst().punkte, a);
            Zuschauer z;
            int jubi = Erfassen(Json.Str(a, "plattform"), Json.Str(a, "name"), false, punkte, out z);
            if (jubi > 0)
                Jubilaeum(z, jubi);
        }

        static void Jubilaeum(Zuschauer z, int streams)
        {
            // The anniversary event carries the stream count reached and the first-seen time.
            Zentrale.Senden("legacy", new Dictionary<string, object>
            {
                { "art", "jubilaeum" }, { "name", z.name }, { "plattform", z.plattform },
                { "streams", streams }, { "erst", z.erst }
            });
        }

        static void Befehl(ChatBefehl b)
        {
            // Other commands return before Aktiv, so settings are not read for them.
            if (b.Befehl != "treue" && b.Befehl != "vergessen" && b.Befehl != "mitmachen")
                return;
            if (!Aktiv)
                return;
            string schluessel = Schluessel(b.Plattform, b.Name);
            string pruefwert = Pruefwert(schluessel);
            if (b.Befehl == "vergessen")
            {
                // The entry is removed and its check value blocked, so later Erfassen calls stop
                // at the blocklist and never create it again. The event is sent even if nobody had
                // been remembered.
                lock (sperre)
                {
                    personen.Remove(schluessel);
                    gesperrt.Add(pruefwert);
                }
                SpaeterSpeichern();
                Zentrale.Senden("legacy", new Dictionary<string, object>
                {
                    { "art", "vergessen" }, { "name", b.Name }, { "plattform", b.Plattform }
                });
                return;
            }
            if (b.Befehl == "mitmachen")
            {
                bool entsperrt;
                // Unblocking restores nothing. Counting starts fresh with the next activity, and
                // the file is saved only if a value was actually removed.
                lock (sperre)
                    entsperrt = gesperrt.Remove(pruefwert);
                if (entsperrt)
                    SpaeterSpeichern();
                return;
            }
            // Befehle.Erlaubt gates treue per b.Schluessel with the value 60. Refused requests,
            // and viewers not remembered, get no reply.
            if (!Befehle.Erlaubt("treue", b.Schluessel, 60))
                return;
            Zuschauer z;
            lock (sperre)
                personen.TryGetValue(schluessel, out z);
            if (z == null)
                return;
            Zentrale.Senden("legacy", new Dictionary<string, object>
            {
                { "art", "treue" }, { "name", z.name }, { "plattform", z.plattform },
                { "streams", z.streams }, { "erst", z.erst }, { "nachrichten", z.nachrichten }
            });
        }

        /// <summary>Legacy-Rangliste: die Besten nach gewählter Art,
        /// höchstens zehn.</summary>
        public static readonly string[] Arten = { "streams", "punkte", "nachrichten" };
        public static Dictionary<string, object> Rangliste(string art, int anzahl)
        {
            // An unknown art falls back to streams. anzahl is clamped to 1 through 10, so 0
            // becomes 1 and 50 becomes 10.
            if (Array.IndexOf(Arten, art) < 0)
                art = "streams";
            anzahl = Math.Max(1, Math.Min(10, anzahl));
            List<Dictionary<string, object>> rangliste;
            lock (sperre)
            {
                Func<Zuschauer, double> wert = z =>
                    art == "punkte" ? z.punkte : art == "nachrichten" ? (double)z.nachrichten : z.streams;
                // People with a value of 0 are left out, and equal values are ordered by the
                // earlier erst. The list is built inside the lock, so it reflects one consistent
                // state.
                rangliste = personen.Values.Where(z => wert(z) > 0)
                    .OrderByDescending(wert).ThenBy(z => z.erst, StringComparer.Ordinal).Take(anzahl)
                    .Select(z => new Dictionary<string, object>
                    {
                        { "name", z.name }, { "plattform", z.plattform }, { "wert", wert(z) },
                        { "erst", z.erst }
                    }).ToList();
            }
            return new Dictionary<string, object>
            {
                { "art", art }, { "eintraege", rangliste }
            };
        }

        /// <summary>Wie viele gemerkt und wie viele gesperrt sind.</summary>
        public static int Anzahl { get { lock (sperre) return personen.Count; } }
        /// <summary>
        /// Both counts are read under the lock.
        /// </summary>
        public static int Gesperrt { get { lock (sperre) return gesperrt.Count; } }

        /// <summary>Eine Zuschauerin/einen Zuschauer vergessen.</summary>
        public static bool Loeschen(string plattform, string name)
        {
            // Unlike the vergessen command, nothing is blocked, so the person is remembered again
            // at the next activity. The key is built as in Erfassen, so case and surrounding
            // spaces do not matter.
            bool da;
            lock (sperre)
                da = personen.Remove(Schluessel(plattform, name));
            if (da)
                SpaeterSpeichern();
            return da;
        }

        /// <summary>Alles vergessen.</summary>
        public static void AllesLoeschen()
        {
            // Only the people map is replaced; the blocklist stays. The save happens immediately
            // instead of through the timer.
            lock (sperre)
                personen = new Dictionary<string, Zuschauer>();
            Speichern();
        }

        /// <summary>Laden: unvollständige Einträge werden übergangen, eine
        /// fehlerhafte Datei ist kein Absturz.</summary>
        public static void Laden()
        {
            try
            {
                if (Speicher.Aus || !File.Exists(Datei)) return;
                var a = Json.Objekt(File.ReadAllText(Datei, System.Text.Encoding.UTF8));
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 1024 * 1024 * 64 };
                var neu = new Dictionary<string, Zuschauer>();
                // At most Max entries are read. Entries that fail to convert to a Zuschauer or
                // lack a name are dropped, and stored keys are kept as written.
                var sp = Json.Hole(a, "personen") as Dictionary<string, object>;
                if (sp != null)
                    foreach (var p in sp.Take(Max))
                    {
                        var z = ser.ConvertToType<Zuschauer>(p.Value);
                        if (z != null && !String.IsNullOrEmpty(z.name))
                            neu[p.Key] = z;
                    }
                // Only strings exactly 64 characters long, the length of a Pruefwert, enter the
                // blocklist.
                var liste = new HashSet<string>((Json.Hole(a, "gesperrt") as System.Collections.IEnumerable ?? new object[0])
                    .OfType<string>().Where(x => x.Length == 64));
                // Both collections are swapped in under the lock only after the whole file parsed.
                // A failure earlier leaves the current state untouched and is only logged.
                lock (sperre)
                {
                    personen = neu;
                    gesperrt = liste;
                }
            }
            catch (Exception ex) { Protokoll.Schreibe("Zuschauer laden: " + ex.Message); }
        }

        /// <summary>
        /// Debounce: every call resets a one-shot 3000 ms timer, so a burst of changes produces one
        /// write three seconds after the last one. The callback runs Speichern through
        /// DesignWahl.Sicher.
        /// </summary>
        static void SpaeterSpeichern()
        {
            if (Speicher.Aus) return;
            lock (sperre)
            {
                if (speicherTimer == null)
                    speicherTimer = new Timer(o => DesignWahl.Sicher(Speichern), null, Timeout.Infinite, Timeout.Infinite);
                speicherTimer.Change(3000, Timeout.Infinite);
            }
        }

        public static void Speichern()
        {
            if (Speicher.Aus) return;
            string text;
            var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 1024 * 1024 * 64 };
            // Serialisation happens under the lock so the JSON is one consistent snapshot. The
            // disk write below runs outside the lock and overwrites the file in place.
            lock (sperre)
            {
                text = ser.Serialize(new Dictionary<string, object>
                {
                    { "personen", personen },
                    { "gesperrt", gesperrt.ToList() }
                });
            }
            try
            {
                Directory.CreateDirectory(Speicher.Ordner);
                File.WriteAllText(Datei, text, new System.Text.UTF8Encoding(false));
            }
            catch (Exception ex) { Protokoll.Schreibe("Zuschauer speichern: " + ex.Message); }
        }
    }

    // ===== AlertSteuerung ================================================
    //   Zuschauer-Alerts lassen sich von der App steuern — überspringen,
    //   leeren, pausieren und halten. Pause-Stand und Verlauf liegen nur im
    //   Arbeitsspeicher: ein Neustart der App startet wieder mit
    //   weiterlaufenden Alerts.
    public static class AlertSteuerung
    {
        /// <summary>
        /// Capacity of the replay history; index 0 is always the newest entry.
        /// </summary>
        public const int MaxVerlauf = 25;
        static readonly object sperre = new object();
        static readonly List<Dictionary<string, object>> verlauf = new List<Dictionary<string, object>>();

        /// <summary>
        /// Raised after Merken and after every pause or hold call that changes a flag; handler
        /// exceptions are swallowed in Melden.
        /// </summary>
        public static event Action Geaendert;
        /// <summary>
        /// Read from several threads without the lock, so the flags are volatile.
        /// </summary>
        static volatile bool pausiert;
        static volatile bool gehalten;

        /// <summary>Angehalten — von Hand pausiert oder gehalten.</summary>
        public static bool Pausiert { get { return pausiert || gehalten; } }
        /// <summary>Nur der Knopf «Pause».</summary>
        public static bool VonHand { get { return pausiert; } }
        public static bool Gehalten { get { return gehalten; } }

        /// <summary>Diesen Alert merken (ohne die Wiederholungs-Kennung).
        /// Deckel: die letzten 25.</summary>
        public static void Merken(Dictionary<string, object> alert)
        {
            // A copy keeps the caller's dictionary unchanged. The replay marker is stripped so a
            // replayed alert is stored like an original, and the current time is stamped.
            var k = new Dictionary<string, object>(alert);
            k.Remove("wiederholung");
            k["zeit"] = Json.Zeit(DateTimeOffset.Now);
            lock (sperre)
            {
                verlauf.Insert(0, k);
                // Once the 26th entry is inserted at the front, the oldest at the end is dropped.
                if (verlauf.Count > MaxVerlauf)
                    verlauf.RemoveAt(verlauf.Count - 1);
            }
            Melden();
        }

        /// <summary>Eine flache Kopie des Verlaufs.</summary>
        public static List<Dictionary<string, object>> Verlauf()
        {
            // Each entry is copied, but the values inside are shared with the history.
            lock (sperre)
                return verlauf.Select(a => new Dictionary<string, object>(a)).ToList();
        }

        /// <summary>Den gewählten Verlaufseintrag erneut senden, als
        /// Wiederholung gekennzeichnet.</summary>
        public static string Wiederholen(int nr)
        {
            Dictionary<string, object> k;
            lock (sperre)
            {
                // nr counts from the newest entry at 0; outside the history it returns null and
                // sends nothing.
                if (nr < 0 || nr >= verlauf.Count) return null;
                k = new Dictionary<string, object>(verlauf[nr]);
            }
            // The stored time is removed and the replay flag set before sending; the return value
            // is the alert's name.
            k.Remove("zeit");
            k["wiederholung"] = true;
            Zentrale.Senden("alert", k);
            return Json.Str(k, "name");
        }

        /// <summary>
        /// Sent directly without touching any state.
        /// </summary>
        public static void Ueberspringen() { Steuern("ueberspringen"); }
        public static void Leeren() { Steuern("leeren"); }

        public static void PauseSetzen(bool an)
        {
            // Setting the current value does nothing, so no action is sent and no event is raised.
            if (pausiert == an) return;
            pausiert = an;
            Wirksam();
        }

        public static void HaltenSetzen(bool an)
        {
            if (gehalten == an) return;
            gehalten = an;
            Wirksam();
        }

        /// <summary>Pause melden — einmal je Übergang,
        /// nicht je Schalter-Bewegung.</summary>
        static volatile bool gemeldet;
        static void Wirksam()
        {
            bool soll = pausiert || gehalten;
            if (soll != gemeldet)
            {
                gemeldet = soll;
                Steuern(soll ? "pause" : "weiter");
            }
            // Runs even without a transition, so listeners see each switch change.
            Melden();
        }

        static void Steuern(string aktion)
        {
            Zentrale.Senden("alertsteuerung", new Dictionary<string, object> { { "aktion", aktion } });
        }

        static void Melden()
        {
            // The handler is copied to a local first, so an unsubscribe between the check and the
            // call cannot cause a null invocation.
            var h = Geaendert;
            if (h != null)
                try { h(); } catch (Exception) { }
        }
    }
}

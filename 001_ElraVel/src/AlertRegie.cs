using System;
using System.Collections.Generic;
using System.Threading;

namespace ElraVel
{
    /// <summary>Alert-Regie: priorisiert Alerts, bündelt Geschenkregen und
    /// fasst Follow-Fluten zu einem Sammelalert zusammen.</summary>
    public static class AlertRegie
    {
        /// <summary>Liest die aktuellen Regie-Einstellungen bei jeder Prüfung frisch
        /// – Änderungen greifen ohne Neustart.</summary>
        public static Func<Einstellungen> Einst;
        private static readonly object sperre = new object();

        // offene Bündelkörbe: ein Schlüssel je Art und Absender, der
        // Freigabe-Timer wartet auf Nachzügler
        private class Buendel {
            public Dictionary<string, object> alert;
            public int anzahl;
            public Timer timer;
            public Action<Dictionary<string, object>> aus;
        }
        private static readonly Dictionary<string, Buendel> offen = new Dictionary<string, Buendel>();
        private static readonly string[] Buendelbar = { "geschenk", "bits", "geschenk-tiktok" };

        // Follow-Flut: EIN Sammelalert statt vieler Einzel-Eingänge
        private static Buendel folgen;
        private static DateTime folgeSperreBis = DateTime.MinValue;
        private static Timer folgeTimer;
        private static readonly TimerCallback folgenRueckruf = _ => FolgenFreigeben();

        /// <summary>Priorität der Art aus der Einstellungstabelle, begrenzt
        /// auf 0 bis 3; unbekannte Arten ergeben 0.</summary>
        public static int Prio(AlertRegieEinst r, string art)
        {
            int p;
            if (r == null || r.prio == null || art == null ||
                !r.prio.TryGetValue(art, out p)) return 0;
            return Math.Max(0, Math.Min(3, p));
        }

        /// <summary>Alert ankommen lassen – die Regie entscheidet: sofort
        /// anzeigen, mit einem Bündel-Nachzügler verschmelzen oder zurückstellen.</summary>
        public static void Annehmen(Dictionary<string, object> a, Action<Dictionary<string, object>> aus)
        {
            Einstellungen e = Einst != null ? Einst() : null;
            AlertRegieEinst r = e != null ? e.alertRegie : null;
            string art = Json.Str(a, "art");
            a["prio"] = Prio(r, art);

            // die Proben im Einstellungsfenster gehen immer direkt durch
            bool pur = Json.Hole(a, "test") is bool && (bool)Json.Hole(a, "test")
                && !(Json.Hole(a, "regieTest") is bool && (bool)Json.Hole(a, "regieTest"));
            a.Remove("regieTest");
            // Regie aus, keine Premium-Lizenz oder Probe
            if (r == null || !r.aktiv || !Lizenz.Premium || pur) { aus(a); return; }

            // Follower-Flut: eine kurze Zeit nach jedem ausgelösten Follow
            // werden weitere Follows gesammelt – ein Sammelalert am Ende
            if (art == "follow" && r.folgePauseSek > 0)
            {
                // Follow timestamps and the pending summary are shared with the timer callback, so
                // checking and setting the lock-out window happens under one lock.
                lock (sperre)
                {
                    if (DateTime.UtcNow < folgeSperreBis)
                    {
                        // The first follow inside the window becomes the template for the summary;
                        // later ones only raise the count, so only that first follow's fields are
                        // shown.
                        if (folgen == null) folgen = new Buendel { alert = Kopie(a), anzahl = 0, aus = aus };
                        folgen.anzahl++;
                        return;
                    }
                    // A follow that passes opens a new window; it is shown at once and is not
                    // counted in the summary.
                    folgeSperreBis = DateTime.UtcNow.AddSeconds(r.folgePauseSek);
                    FolgeTimer(r.folgePauseSek);
                }
                aus(a);
                return;
            }

            // Geschenkregen: mehrere Geschenke eines Senders kurz zusammenfassen,
            // nur ohne eigene Sprachansage; TikTok-Geschenke je Geschenktext
            bool ohneSprache = string.IsNullOrWhiteSpace(Json.Str(a, "text")) || art == "geschenk-tiktok";
            // Only gift-like kinds without speech output are merged; anything with text (except
            // TikTok gifts) or a tts field goes straight out, so no announcement is lost.
            if (Array.IndexOf(Buendelbar, art) < 0 || r.buendelnMs <= 0 || !ohneSprache || Json.Hole(a, "tts") != null) { aus(a); return; }
            // The key is kind, platform and sender name trimmed and lower-cased, so "Anna " and
            // "anna" share a basket; TikTok gifts are also split by gift text.
            var korb = art + "|" + Json.Str(a, "plattform") + "|" + (Json.Str(a, "name") ?? "").Trim().ToLowerInvariant() + "|" + (art == "geschenk-tiktok" ? Json.Str(a, "text") : "");
            lock (sperre)
            {
                Buendel b;
                if (offen.TryGetValue(korb, out b))
                {
                    // A late arrival is merged into the open basket and dropped; it is never
                    // passed to the output on its own.
                    Addieren(b.alert, a); b.anzahl++; return;
                }
                b = new Buendel { alert = Kopie(a), anzahl = 1, aus = aus };
                offen[korb] = b;
                // The timer fires only once; the basket window is fixed from the first gift and is
                // not extended by late arrivals.
                b.timer = new Timer(_ => Freigeben(korb), null, r.buendelnMs, Timeout.Infinite);
            }
        }

        private static Dictionary<string, object> Kopie(Dictionary<string, object> a)
        { return new Dictionary<string, object>(a); }

        // Sammelalert: Zählfelder zusammenzählen, Rest kommt vom ersten
        private static void Addieren(Dictionary<string, object> ziel, Dictionary<string, object> dazu)
        {
            foreach (string f in new[] { "menge", "diamanten" })
            {
                double? x = Json.Zahl(Json.Hole(ziel, f));
                double? y = Json.Zahl(Json.Hole(dazu, f));
                if (!x.HasValue && !y.HasValue) continue;
                // ein Geschenk ohne Mengen-Zahl zählt als eines
                if (f == "menge" && Json.Str(ziel, "art") == "geschenk") { x = x ?? 1; y = y ?? 1; }
                ziel[f] = (x ?? 0) + (y ?? 0);
            }
        }

        private static void Freigeben(string schluessel)
        {
            Buendel b;
            lock (sperre)
            {
                // The timer and Leeren can both release the same key; whoever removes it first
                // sends, the other finds nothing and returns.
                if (!offen.TryGetValue(schluessel, out b)) return;
                offen.Remove(schluessel);
                b.timer.Dispose();
            }
            // The output is called outside the lock so a slow or re-entrant handler cannot block
            // new alerts.
            if (b.anzahl > 1) b.alert["gebuendelt"] = b.anzahl;
            try { b.aus(b.alert); } catch (Exception ex) { Protokoll.Schreibe("Alert-Regie: " + ex.Message); }
        }

        private static void FolgeTimer(int sek)
        {
            if (folgeTimer == null)
                folgeTimer = new Timer(folgenRueckruf, null, Timeout.Infinite, Timeout.Infinite);
            folgeTimer.Change(sek * 1000, Timeout.Infinite);
        }

        private static void FolgenFreigeben()
        {
            Buendel b;
            lock (sperre)
            {
                b = folgen;
                folgen = null;
                // With no pending follows the window ends right away, so the next follow is shown
                // immediately.
                if (b == null) { folgeSperreBis = DateTime.MinValue; return; }
                // Sperre noch mal ab Ende des letzten Sammelalerts
                Einstellungen e = Einst != null ? Einst() : null;
                // The pause is read fresh from the settings, so a change takes effect from the
                // next window.
                int sek = e != null ? e.alertRegie.folgePauseSek : 0;
                folgeSperreBis = sek > 0 ? DateTime.UtcNow.AddSeconds(sek) : DateTime.MinValue;
                // After a summary a new window starts, so a steady flood gives one summary per
                // pause instead of single alerts.
                if (sek > 0) FolgeTimer(sek);
            }
            if (b.anzahl > 1) b.alert["anzahl"] = b.anzahl;
            try { b.aus(b.alert); } catch (Exception ex) { Protokoll.Schreibe("Alert-Regie: " + ex.Message); }
        }

        /// <summary>Regie zurücksetzen (Sitzung beendet): Bündelkörbe auf,
        /// Folge-Sperre weg.</summary>
        public static void Leeren()
        {
            List<string> schl;
            // The keys are copied first because Freigeben removes entries and takes the lock
            // itself.
            lock (sperre) schl = new List<string>(offen.Keys);
            foreach (string k in schl) Freigeben(k);
            lock (sperre)
            {
                folgeSperreBis = DateTime.MinValue;
            }
            // The window is cleared first so FolgenFreigeben sees the pause from settings; because
            // of that it resets the lock-out afterwards and stops the timer.
            FolgenFreigeben();
            lock (sperre)
            {
                folgeSperreBis = DateTime.MinValue;
                if (folgeTimer != null) folgeTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Threading;

namespace ElraVel
{
    /// <summary>
    /// Stimmungsbarometer (0-100): wie "heiß" gerade was los ist.
    /// 
    /// Zwei Anteile werden zusammengezählt und langsam ausgeglichen:
    /// - Chatdichte der letzten Minute: unabhängig davon, wer was schreibt, ergibt sie den
    ///   ruhigen Zielwert, auf den der Hype abkühlt;
    /// - echte Ereignisse (Folgen, Abos, Spenden, ...): sie zählen immer, auch wenn gerade
    ///   wenig im Chat los ist.
    ///
    /// "Stoss" ist ein offener Ereignisanteil, der von Takt zu Takt in den Wert übergeht.
    ///
    /// Einfluss von Ereignissen: Folge 6, Abo/Mitgliedschaft 14, Geschenk 10+3 je Geschenk
    /// (max. 30 dazu), Raid 18+1 je 10 Besucher (max. 32 dazu), Bits 4+1 je 50 (max. 36 dazu),
    /// Superchat/Spende 10+1,5 je Einheit (max. 30 dazu), TikTok-Geschenk 4+1 je Einheit
    /// (max. 26 dazu), Kanalpunkte 5, Like 8, Teilen 4, sonst 12; jede Chatnachricht 0,8.
    /// </summary>
    public class Hype
    {
        private readonly object sperre = new object();
        private readonly Queue<DateTime> chatZeiten = new Queue<DateTime>();
        private double wert, stoss;
        private int zuletztGesendet = -1;
        private DateTime letzterTakt = DateTime.UtcNow;
        private System.Threading.Timer takt;

        public int Wert { get { lock (sperre) return (int)Math.Round(wert); } }
        public double ChatProMinute { get { lock (sperre) { Aufraeumen(DateTime.UtcNow); return chatZeiten.Count; } } }

        /// <summary>Takt von 250 ms starten; Werte nur senden, wenn sie sich geändert haben.</summary>
        public void Start()
        {
            // Start is idempotent; a second call does not create another timer.
            if (takt == null)
                takt = new System.Threading.Timer(_ => Takt(), null, 250, 250);
        }

        public void Stop()
        {
            if (takt != null) { takt.Dispose(); takt = null; }
        }

        /// <summary>Chatnachricht aufgelaufen (gleich aus welchem Dienst): gleicher kleiner Stoß.</summary>
        public void Chat()
        {
            lock (sperre)
            {
                chatZeiten.Enqueue(DateTime.UtcNow);
                while (chatZeiten.Count > 2000) chatZeiten.Dequeue();
                stoss += 0.8;
            }
        }

        /// <summary>Punkte draufgeben (0-100).</summary>
        public void Stoss(double punkte) { lock (sperre) stoss += punkte; }

        /// <summary>Ein Ereignis meldet seinen Stoß an - nach Art und Größe.</summary>
        public void Alert(Dictionary<string, object> a)
        {
            string art = Json.Str(a, "art");
            double menge = Json.Zahl(Json.Hole(a, "menge")) ?? 0;
            double s;
            switch (art)
            {
                case "follow": s = 6; break;
                case "sub": case "resub": case "mitglied": s = 14; break;
                // At least one gift is counted, so a missing amount still gives 13 points; ten or
                // more gifts give the maximum of 40.
                case "geschenk": s = 10 + Math.Min(30, 3 * Math.Max(1, menge)); break;
                // Example: a raid of 150 viewers gives 18 + 15 = 33 points.
                case "raid": s = 18 + Math.Min(32, menge / 10); break;
                case "bits": s = 4 + Math.Min(36, menge / 50); break;   // 50 Bits-Cheer = 5 Punkte
                case "superchat": case "spende": s = 10 + Math.Min(30, menge * 1.5); break;
                case "geschenk-tiktok": s = 4 + Math.Min(26, menge); break; // je Rose (1 Diamant) 1 Punkt
                case "kanalpunkte": s = 5; break;
                case "like": s = 8; break;
                case "teilen": s = 4; break;
                default: s = 12; break;
            }
            Stoss(s);
        }

        private void Aufraeumen(DateTime jetzt)
        {
            while (chatZeiten.Count > 0 && (jetzt - chatZeiten.Peek()).TotalSeconds > 60) chatZeiten.Dequeue();
        }

        public void Takt()
        {
            int gesendet;
            lock (sperre)
            {
                DateTime jetzt = DateTime.UtcNow;
                // Elapsed time is capped at 1 s, so a stalled timer or a long pause cannot drain
                // the whole burst or cool the value in one step.
                double dt = Math.Min(1.0, (jetzt - letzterTakt).TotalSeconds);
                letzterTakt = jetzt;
                Aufraeumen(jetzt);
                // Chatdichte: steigt mit den Nachrichten der letzten Minute und sättigt sanft bei 70
                double chatziel = 70.0 * (1.0 - Math.Exp(-chatZeiten.Count / 80.0));
                // offener Ereignisanteil geht in den Wert über - erst aufrechnen, dann abziehen
                // (der Übergang dauert dann etwa 1 Sekunde, unabhängig vom Chat)
                double dazu = stoss * Math.Min(1, dt * 3);
                stoss -= dazu;
                wert += dazu;   // ein Ereignis zählt immer, egal wie wenig gerade im Chat los ist
                // auf die ruhige Dichte abkühlen (neue Ereignisse schieben den Wert wieder hoch)
                double halb = wert > chatziel ? 25 : 6;   // über der Dichte langsam abkühlen, darunter rasch aufholen
                // Exponential approach to the chat target: after one half-life (25 s above, 6 s
                // below) the gap is halved.
                wert = chatziel + (wert - chatziel) * Math.Pow(0.5, dt / halb);
                // Clamping after the decay keeps the value in 0–100 even when a large burst lands
                // at once.
                wert = Math.Max(0, Math.Min(100, wert));
                if (wert < 0.5 && chatziel < 0.5) wert = 0;   // ohne Chat und Ereignisse: zur Ruhe kommen
                gesendet = (int)Math.Round(wert);
                // Returning inside the lock skips broadcasting when the rounded value is
                // unchanged; zuletztGesendet starts at −1, so the first tick always sends.
                if (gesendet == zuletztGesendet) return;
                zuletztGesendet = gesendet;
            }
            // Broadcasting happens outside the lock so a slow overlay send never blocks Chat or
            // Alert callers.
            var server = Zentrale.Server;
            // Stage is 1–5: value 0–19 gives 1, 80 and above gives 5.
            if (server != null) server.Verteilen("hype", new Dictionary<string, object> { { "wert", gesendet }, { "stufe", Math.Min(5, 1 + gesendet / 20) } });
        }
    }
}

/*
 * Connects the stream games to incoming chat commands and stream events, and provides their shared
 * storage and send batching. Beobachten returns early without the premium licence, the Einst
 * delegate or event data. It drops editor test alerts and hands each remaining event type to the
 * games that use it. Laden and SpaeterSpeichern read and write one JSON file per game in
 * Speicher.Ordner, with writes delayed per file name. Buendel delays or forces sends of a game's
 * snapshot to Zentrale.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace ElraVel
{
    // ══════════════════════════════════════════════════════════════
    //  Spiele — Mitmach-Aktionen für den Stream (Event-Bingo,
    //  Zeitkapsel, PixelWand, ChatBoss). Nur mit Premium.
    // ══════════════════════════════════════════════════════════════

    public static class Spiele
    {
        public static Func<Einstellungen> Einst;
        static readonly Dictionary<string, System.Threading.Timer> speicherTimer =
            new Dictionary<string, System.Threading.Timer>();

        public static void Anbinden()
        {
            // Removing before adding keeps this handler subscribed only once, however often
            // Anbinden is called.
            Befehle.Empfangen -= Befehl;
            Befehle.Empfangen += Befehl;
        }

        static void Befehl(ChatBefehl b)
        {
            Zeitkapsel.Befehl(b);
            PixelWand.Befehl(b);
            ChatBoss.Befehl(b);
        }
        // Testereignisse des Editors bleiben Probe: sie zählen nicht.
        static bool Test(Dictionary<string, object> d)
        {
            // Only a bool true counts as a test; a missing key or any other value type lets the
            // alert count.
            return Json.Hole(d, "test") is bool && (bool)Json.Hole(d, "test");
        }

        // Alles, was die Spiele aus dem Stream lesen.
        public static void Beobachten(string typ, Dictionary<string, object> d)
        {
            if (!Lizenz.Premium || Einst == null || d == null) return;
            switch (typ)
            {
                case "alert":
                {
                    if (Test(d)) return;
                    string art = Json.Str(d, "art");
                    EventBingo.Alert(art, d);
                    Zeitkapsel.Alert(art, d);
                    ChatBoss.Alert(d);
                    StreamWelt.Alert(d);
                    StreamBattle.Alert(d);
                    break;
                }
                case "chat":
                    // Every chat message counts, so the default chat-100 field needs 100 messages
                    // while a game is running.
                    EventBingo.Zaehlen("chat");
                    ChatBoss.Chat(d);
                    break;
                case "moment":
                    EventBingo.Zaehlen("moment");
                    break;
                case "level":
                    // Only level events flagged as a promotion count.
                    if (Json.Hole(d, "aufstieg") is bool aufstieg && aufstieg)
                        EventBingo.Zaehlen("level");
                    break;
                case "quest":
                    // A quest counts only when "geschafft" is a non-empty string.
                    if (!string.IsNullOrEmpty(Json.Str(d, "geschafft")))
                    {
                        EventBingo.Zaehlen("quest");
                        StreamWelt.Quest();
                    }
                    break;
            }
        }

        // Liest einen gespeicherten Stand als Objekt. null = kein Stand.
        internal static Dictionary<string, object> Laden(string datei)
        {
            try
            {
                string pfad = Path.Combine(Speicher.Ordner, datei);
                // A disabled store and a missing file both return null, so the caller keeps its
                // defaults. Read or parse errors are logged and also return null.
                if (Speicher.Aus || !File.Exists(pfad)) return null;
                return Json.Objekt(File.ReadAllText(pfad, Encoding.UTF8));
            }
            catch (Exception ex)
            {
                Protokoll.Schreibe(datei + " laden: " + ex.Message);
                return null;
            }
        }

        // Sammelt Änderungen und schreibt eine Sekunde nach der letzten.
        internal static void SpaeterSpeichern(string datei, Func<object> inhalt)
        {
            if (Speicher.Aus) return;
            System.Threading.Timer t;
            lock (speicherTimer)
            {
                // One timer per file name is created on first use and reused. Its callback
                // captures the inhalt passed on that first call, and later calls for the same file
                // only restart the timer.
                if (!speicherTimer.TryGetValue(datei, out t))
                    speicherTimer[datei] = t = new System.Threading.Timer(_ => DesignWahl.Sicher(() =>
                    {
                        Directory.CreateDirectory(Speicher.Ordner);
                        string pfad = Path.Combine(Speicher.Ordner, datei);
                        // The content is written to a .neu file first. A failed write leaves the
                        // previous file in place, and the old file is replaced only after the new
                        // one is complete.
                        File.WriteAllText(pfad + ".neu",
                            Json.Text(inhalt()), new UTF8Encoding(false));
                        if (File.Exists(pfad)) File.Delete(pfad);
                        File.Move(pfad + ".neu", pfad);
                    }), null, Timeout.Infinite, Timeout.Infinite);
                // Each call pushes the one-shot write back to 1000 ms from now, so a burst of
                // changes gives one write a second after the last.
                t.Change(1000, Timeout.Infinite);
            }
        }

        // Bündelt Sendungen an die Zentrale: Spaeter sendet erst nach ms Ruhe,
        // Jetzt sendet sofort und verwirft die wartende Sendung.
        internal class Buendel
        {
            readonly string typ;
            readonly Func<Dictionary<string, object>> objekt;
            readonly int ms;
            System.Threading.Timer t;
            public Buendel(string typ, Func<Dictionary<string, object>> objekt, int ms)
            {
                this.typ = typ; this.objekt = objekt; this.ms = ms;
            }
            public void Jetzt()
            {
                // Stopping the pending timer before sending keeps a batched send from following
                // right after with the same state.
                lock (this) { if (t != null) t.Change(-1, -1); }
                Zentrale.Senden(typ, objekt());
            }
            public void Spaeter()
            {
                lock (this)
                {
                    // The timer is created disabled on first use; later calls only reset its due
                    // time, so changes closer together than ms are merged into one send.
                    if (t == null) t = new System.Threading.Timer(_ => DesignWahl.Sicher(
                        () => Zentrale.Senden(typ, objekt())), null, -1, -1);
                    t.Change(ms, -1);
                }
            }
        }
    }
}

/*
 * Keeps a 64×36 shared wall as a char array, one character per cell taken from Zeichen, where '0'
 * is empty and the index is the colour number. One lock guards the cells, the undo log and the
 * pause flag. Chat input enters through Befehl, which parses "x y colour", checks the settings,
 * the range, the pause flag and the per-viewer cooldown, then hands off to Setzen. Setzen writes
 * the cell, appends an undo entry to a capped log, schedules a save and broadcasts the change.
 * Moderators can pause the wall or undo one viewer's changes by walking that log backwards. Objekt
 * and Speicherstand snapshot the state for clients and for disk, and Laden restores it while
 * dropping invalid data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ElraVel
{
    /// <summary>
    /// Settings read by Befehl: aktiv gates every px command, and pixelSek is the per-viewer
    /// cooldown passed to Befehle.Erlaubt.
    /// </summary>
    public class PixelEinst
    {
        public bool aktiv;
        public int pixelSek = 15;
    }
    /// Gemeinsame 64×36-Wand: Chat setzt Pixel, Mods nehmen die Pixel eines Zuschauers zurück.
    public static class PixelWand
    {
        /// <summary>
        /// Breite times Hoehe gives 2304 cells; MaxLog caps the undo log, and the oldest entries
        /// are dropped first.
        /// </summary>
        public const int Breite = 64, Hoehe = 36, MaxLog = 5000;
        /// <summary>
        /// Zeichen[f] turns a colour number from Farbe into the stored cell character, so the order
        /// of this string must stay fixed.
        /// </summary>
        public const string Zeichen = "0123456789abcdefg"; // 0 = unsichtbar, 1–16 = Palette
        // Palette für die Farbwerte 1–16.
        public static readonly string[] Farben = new[] {
            "#ffffff", "#8a8fa3", "#111318", "#ff3b4e", "#ff8a1f", "#ffd93d", "#7be04b",
            "#1faa59", "#19d3c5", "#4fb3ff", "#2f5bff", "#8e4dff", "#ff5fc8", "#8b5a2b", "#f2d3a2", "#1b2a6b" };
        /// <summary>
        /// Row i holds aliases for colour i+1, so these rows must stay in step with Farben.
        /// </summary>
        private static readonly string[][] Namen = {
            new[]{ "weiss","weiß","white","blanco","branco","blanc" }, new[]{ "grau","grey","gray","gris","cinza" },
            new[]{ "schwarz","black","negro","preto","noir" }, new[]{ "rot","red","rojo","vermelho","rouge" },
            new[]{ "orange","naranja","laranja" }, new[]{ "gelb","yellow","amarillo","amarelo","jaune" },
            new[]{ "hellgruen","hellgrün","lime","lima" }, new[]{ "gruen","grün","green","verde","vert" },
            new[]{ "tuerkis","türkis","cyan","teal","turquesa","turquoise" }, new[]{ "hellblau","lightblue","sky","celeste","ciel" },
            new[]{ "blau","blue","azul","bleu" }, new[]{ "lila","purple","violett","violet","morado","roxo" },
            new[]{ "pink","rosa","rose" }, new[]{ "braun","brown","marrón","marron","marrom" }, new[]{ "beige","sand","bege" },
            new[]{ "dunkelblau","navy","marino","marinho","marine" } };
        private const string Datei = "pixelwand.json";
        /// <summary>
        /// Guards pixel, log and gestoppt; every read and write of them in this class takes this
        /// lock.
        /// </summary>
        private static readonly object sperre = new object();
        private static char[] pixel = Leer();
        private static List<Eintrag> log = new List<Eintrag>();
        /// <summary>
        /// Undo record: i is the flat cell index, alt and neu are the characters before and after,
        /// k is the sender key (matched after its first ':'), and wer is the display name.
        /// </summary>
        private class Eintrag { public int i; public char alt, neu; public string k, wer; }
        private static char[] Leer() { return Enumerable.Repeat('0', Breite * Hoehe).ToArray(); }
        private static bool gestoppt;
        public static bool Gestoppt { get { lock (sperre) return gestoppt; } }
        public static string Pixel { get { lock (sperre) return new string(pixel); } }
        /// <summary>
        /// Returns 1–16, or 0 for anything unusable. Digits are tried first, so "#4" gives 4 and
        /// "17" gives 0. Otherwise the name is looked up: "Rot" is found in row 3 and gives 4.
        /// </summary>
        public static int Farbe(string s)
        {
            s = (s ?? "").Trim().ToLowerInvariant().TrimStart('#');
            int n;
            if (int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out n))
                return n < 1 || n > 16 ? 0 : n;
            for (var i = 0; i < Namen.Length; i++) if (Namen[i].Contains(s)) return i + 1;
            return 0;
        }
        // "!px x y farbe" für Zuschauer mit Abklingzeit, stopp/weiter/zurück für Mods.
        public static void Befehl(ChatBefehl b)
        {
            if (b.Befehl != "px" && b.Befehl != "pixel") return;
            // Without a settings source a default PixelEinst is used, and its aktiv is false, so
            // the command is ignored.
            var e = Spiele.Einst != null ? Spiele.Einst().pixel : new PixelEinst();
            if (!e.aktiv || b.Argumente.Length == 0) return;
            var unter = b.Argumente[0].ToLowerInvariant();
            // Subcommands are checked before coordinates; when a non-moderator sends one, it is
            // silently dropped.
            if (unter == "stopp" || unter == "stop") { if (b.Mod) Stoppen(true); return; }
            if (unter == "weiter" || unter == "go") { if (b.Mod) Stoppen(false); return; }
            // Undo needs a target name, and a leading @ is stripped before matching.
            if (unter == "zurück" || unter == "zurueck" || unter == "undo")
            { if (b.Mod && b.Argumente.Length > 1) Zuruecknehmen(b.Argumente[1].TrimStart('@')); return; }
            int x, y;
            // Coordinates are 1-based, so "!px 1 1 rot" sets the top-left cell.
            if (b.Argumente.Length < 3 || !int.TryParse(b.Argumente[0], out x) || !int.TryParse(b.Argumente[1], out y)) return;
            int f = Farbe(b.Argumente[2]);
            // Bad coordinates, colour 0 or a paused wall end the command here, before the cooldown
            // is consulted.
            if (x < 1 || x > Breite || y < 1 || y > Hoehe || f == 0 || Gestoppt) return;
            if (!Befehle.Erlaubt("pixel", b.Schluessel, e.pixelSek)) return;
            Setzen(x, y, f, b.Schluessel, b.Name);
        }
        public static void Setzen(int x, int y, int f, string schluessel, string wer)
        {
            // Row-major flat index: x=64, y=2 gives 1*64+63 = 127. No bounds check happens here,
            // so callers must pass x in 1..Breite and y in 1..Hoehe.
            var i = (y - 1) * Breite + (x - 1); char neu;
            lock (sperre)
            {
                neu = Zeichen[f];
                // Setting a cell to its current colour returns early, with no log entry, no save
                // and no broadcast.
                if (pixel[i] == neu) return;
                log.Add(new Eintrag { i = i, alt = pixel[i], neu = neu, k = schluessel, wer = wer });
                // Keeps only the newest MaxLog entries; changes older than that can no longer be
                // undone.
                if (log.Count > MaxLog) log.RemoveRange(0, log.Count - MaxLog);
                pixel[i] = neu;
            }
            // Save and broadcast run outside the lock; Speicherstand is passed as a callback and
            // takes the lock itself.
            Spiele.SpaeterSpeichern(Datei, Speicherstand);
            Zentrale.Senden("pixel", new Dictionary<string, object> { { "x", x }, { "y", y }, { "f", f }, { "wer", wer } });
        }
        /// <summary>
        /// Sets the pause flag and broadcasts it through Ganz.
        /// </summary>
        public static void Stoppen(bool stopp)
        { lock (sperre) gestoppt = stopp; Ganz(); }
        /// <summary>
        /// Walks the log from newest to oldest and removes every entry whose key part after the
        /// first ':' equals the lower-cased name. Returns how many cells were actually reverted.
        /// </summary>
        public static int Zuruecknehmen(string name)
        {
            var nm = (name ?? "").ToLowerInvariant(); var z = 0;
            lock (sperre)
            {
                for (var j = log.Count - 1; j >= 0; j--)
                {
                    var e = log[j];
                    if (e.k.Substring(e.k.IndexOf(':') + 1) != nm) continue;
                    // A cell is reverted only if it still shows this entry's colour; if a later
                    // change covers it, that change stays visible.
                    if (pixel[e.i] == e.neu) { pixel[e.i] = e.alt; z++; }
                    // Relinks the next later change on the same cell past the removed entry.
                    // Suppose A set '0'→'4' and B set '4'→'5'. Undoing A leaves '5' and turns B's
                    // alt into '0', so undoing B later restores '0'.
                    for (var h = j + 1; h < log.Count; h++)
                        if (log[h].i == e.i && log[h].alt == e.neu) { log[h].alt = e.alt; break; }
                    log.RemoveAt(j);
                }
            }
            // Saves and broadcasts even when nothing was reverted.
            Spiele.SpaeterSpeichern(Datei, Speicherstand); Ganz(); return z;
        }
        /// <summary>
        /// Clears every cell and the whole undo log, so earlier changes cannot be undone
        /// afterwards.
        /// </summary>
        public static void Leeren()
        { lock (sperre) { pixel = Leer(); log.Clear(); } Spiele.SpaeterSpeichern(Datei, Speicherstand); Ganz(); }
        /// <summary>
        /// Sends only the pause flag; it is used after stop, undo and clear.
        /// </summary>
        private static void Ganz() { Zentrale.Senden("pixelwand", new Dictionary<string, object> { { "gestoppt", Gestoppt } }); }
        /// <summary>
        /// Client snapshot: zuletzt lists up to five newest changes, newest first, with the index
        /// turned back into 1-based x and y. For example, i=127 gives x=64 and y=2.
        /// </summary>
        public static Dictionary<string, object> Objekt()
        {
            lock (sperre)
                return new Dictionary<string, object>
                {
                    { "breite", Breite }, { "hoehe", Hoehe }, { "pixel", new string(pixel) }, { "gestoppt", gestoppt },
                    { "farben", Farben.Cast<object>().ToList() },
                    { "zuletzt", log.Skip(Math.Max(0, log.Count - 5)).Reverse().Select(e => (object)new Dictionary<string, object>
                        { { "wer", e.wer }, { "x", e.i % Breite + 1 }, { "y", e.i / Breite + 1 } }).ToList() }
                };
        }
        /// <summary>
        /// Disk form: each character is stored as a one-character string, which Laden validates.
        /// </summary>
        private static object Speicherstand()
        {
            lock (sperre)
                return new Dictionary<string, object>
                {
                    { "pixel", new string(pixel) }, { "gestoppt", gestoppt },
                    { "log", log.Select(e => (object)new Dictionary<string, object>
                    { { "i", e.i }, { "a", e.alt.ToString() }, { "n", e.neu.ToString() }, { "k", e.k }, { "w", e.wer } }).ToList() }
                };
        }
        /// <summary>
        /// A pixel string of the wrong length, or containing characters outside Zeichen, rejects
        /// the whole file and keeps the current wall.
        /// </summary>
        public static void Laden()
        {
            var d = Spiele.Laden(Datei); if (d == null) return;
            var p = Json.Str(d, "pixel") ?? "";
            if (p.Length != Breite * Hoehe || p.Any(c => Zeichen.IndexOf(c) < 0)) return;
            lock (sperre)
            {
                pixel = p.ToCharArray();
                // Only a stored boolean true pauses the wall; any other value leaves it open.
                gestoppt = Json.Hole(d, "gestoppt") as bool? == true;
                // An invalid alt or neu string falls back to '0'.
                Func<string, char> z = s => s != null && s.Length == 1 && Zeichen.IndexOf(s[0]) >= 0 ? s[0] : '0';
                // Drops entries with an out-of-range index or a key without ':', then keeps the
                // first MaxLog of the rest.
                log = ((Json.Hole(d, "log") as System.Collections.IEnumerable) ?? new object[0]).OfType<Dictionary<string, object>>().Select(x => new Eintrag
                {
                    i = (int)(Json.Zahl(Json.Hole(x, "i")) ?? -1), alt = z(Json.Str(x, "a")), neu = z(Json.Str(x, "n")),
                    k = Json.Str(x, "k") ?? "", wer = Json.Str(x, "w") ?? "" }).Where(x => x.i >= 0 && x.i < Breite * Hoehe && x.k.Contains(":")).Take(MaxLog).ToList();
            }
        }
    }
}

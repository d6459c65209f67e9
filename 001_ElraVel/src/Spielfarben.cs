using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;

namespace ElraVel
{
    // Spielfarben
    //
    // Die Farbe im GlowCast Bar / Mitglieder-Ring / Ticker folgt der Spielwelt
    // des Zuschauers. Was läuft — dieselbe Szenentiefe und dasselbe Erkennen
    // wie die Szenenquelle: aktive Aufnahmen zählen, es kommt die PRÄSENTIERTE
    // Szene, die Vorschau-Szene führt nicht.
    public static class Spielfarben
    {
        // Holen läuft auf genau einem Thread, und der Thread schickt dem OBS
        // über „Verbindung" — also über dieselbe Schiene, über die auch die
        // Szenen gezählt und geschrieben werden. So überholt die Farbe die
        // Szene nicht.
        public static Func<Einstellungen> Einst;
        public static Func<ObsDienst> Obs;
        static readonly object sperre = new object();
        static System.Threading.Timer takt;
        static int laufend;
        static string status = "aus";
        static double[] glatt;
        static Dictionary<string, object> letzte;
        static string quelle;

        static readonly string[] Aufnahmen =
            { "game_capture", "window_capture", "monitor_capture", "screen_capture", "xcomposite_input", "pipewire-screen-capture-source" };

        public static Dictionary<string, object> Letzte { get { lock (sperre) return letzte; } }
        public static string Quelle { get { lock (sperre) return quelle; } }
        public static string Status { get { lock (sperre) return status; } }

        public static void Starten()
        {
            lock (sperre)
            {
                // Calling it again while it is running does nothing.
                if (takt != null) return;
                // Zwei Sekunden Luft nach dem Start, danach alle halbe Sekunde
                // prüfen, ob es Zeit für einen Wert ist (das eigentliche Tempo).
                takt = new System.Threading.Timer(_ => Takt(), null, 2000, 500);
            }
        }

        public static void Stoppen()
        {
            lock (sperre)
            {
                if (takt != null) { takt.Dispose(); takt = null; }
            }
        }

        static bool An
        {
            get
            {
                var e = Einst != null ? Einst() : null;
                var o = Obs != null ? Obs() : null;
                // Colours run only with the setting on, Premium, a connection, and no preview
                // mode. Otherwise the next tick clears the palette.
                return e != null && e.spielwelt.farben && Lizenz.Premium
                    && o != null && !o.Vorschau && o.Verbunden;
            }
        }

        static DateTime naechste = DateTime.MinValue;

        public static int AbstandMs(int tempo)
        {
            return tempo <= 1 ? 6000 : tempo >= 3 ? 1500 : 3000;
        }

        static void Takt()
        {
            if (!An)
            {
                // Zurück auf die Grundfarbe; einmal genügt.
                bool loeschen;
                // The empty palette is sent only once, on the first tick after switching off,
                // because letzte is null from then on.
                lock (sperre) { loeschen = letzte != null; letzte = null; glatt = null; status = "aus"; }
                if (loeschen) Senden(new Dictionary<string, object>());
                return;
            }
            lock (sperre)
            {
                // The timer only ticks. The real pace comes from this deadline: tempo 1 or less
                // means 6 s, 2 means 3 s, and 3 or more means 1.5 s.
                if (DateTime.UtcNow < naechste) return;
                naechste = DateTime.UtcNow.AddMilliseconds(
                    AbstandMs(Einst().spielwelt.farbTempo));
            }
            // Messen can outlast the 500 ms tick, since each OBS request may wait up to 4 s. A
            // tick that finds a run still going is dropped rather than stacked.
            if (Interlocked.Exchange(ref laufend, 1) == 1) return;
            try { Messen(); }
            catch (Exception ex) { lock (sperre) status = "fehler: " + ex.Message; }
            finally { Interlocked.Exchange(ref laufend, 0); }
        }

        // Die spielende Szene, EINE Tiefe, Aufnahme muss AN sein — eine
        // abgeschaltete Aufnahme zeigt den falschen Bildschirm.
        public static string QuelleFinden(ObsDienst o)
        {
            string p = o.ProgrammSzene;
            if (string.IsNullOrEmpty(p)) return null;
            // Genau eine Tiefe, nur Szenenpunkte, die AN sind — mehr nicht. Tiefer
            // suchen ließ eine abgeschaltete Szene in einer angeschalteten als
            // spielend wählen.
            foreach (int tiefe in new[] { 0, 1 })
            {
                var szenen = new List<string> { p };
                if (tiefe == 1)
                    szenen = Elemente(o, p)
                        .Where(x => Json.Str(x, "sourceType") == "OBS_SOURCE_TYPE_SCENE" && x.ContainsKey("sceneItemEnabled") && true.Equals(x["sceneItemEnabled"]))
                        .Select(x => Json.Str(x, "sourceName")).Where(n => n != null).ToList();
                foreach (var e in szenen)
                    foreach (var i in Elemente(o, e))
                    {
                        string art = Json.Str(i, "inputKind") ?? "";
                        string n = Json.Str(i, "sourceName") ?? "";
                        if (n.StartsWith("GlowCast · ", StringComparison.Ordinal)) continue;   // die Mess-Quelle nie als Spielfarben-Quelle wählen
                        // Only items switched on count, and the input kind is matched by prefix
                        // against the known capture kinds.
                        if (true.Equals(i.ContainsKey("sceneItemEnabled") ? i["sceneItemEnabled"] : null) && Aufnahmen.Any(a => art.StartsWith(a, StringComparison.Ordinal)))
                            return n;
                    }
            }
            return null;
        }

        static List<Dictionary<string, object>> Elemente(ObsDienst o, string szene)
        {
            var d = o.Verbindung.Anfrage("GetSceneItemList",
                new Dictionary<string, object> { ["sceneName"] = szene }, 4000).Result;
            // A reply without sceneItems counts as an empty scene rather than an error.
            return ((Json.Hole(d, "sceneItems") as IEnumerable) ?? new object[0])
                .OfType<Dictionary<string, object>>().ToList();
        }

        static void Messen()
        {
            var o = Obs();
            var sp = Einst().spielwelt;
            // A source set in the settings always takes precedence over the search.
            string name = !string.IsNullOrEmpty(sp.farbQuelle) ? sp.farbQuelle : QuelleFinden(o);
            lock (sperre) quelle = name;
            if (string.IsNullOrEmpty(name)) { lock (sperre) status = "keine Spielaufnahme"; return; }

            var d = o.Verbindung.Anfrage("GetSourceScreenshot",
                new Dictionary<string, object> { ["sourceName"] = name, ["imageFormat"] = "png", ["imageWidth"] = 96 }, 4000).Result;
            string data = Json.Str(d, "imageData") ?? "";
            int k = data.IndexOf(',');
            // A screenshot may arrive as a data URL. Everything up to the comma is dropped before
            // decoding.
            byte[] bytes = Convert.FromBase64String(k >= 0 ? data.Substring(k + 1) : data);
            int[] px;
            using (var ms = new MemoryStream(bytes))
            using (var bmp = new Bitmap(ms))
            {
                px = new int[bmp.Width * bmp.Height];
                int i = 0;
                for (int y = 0; y < bmp.Height; y++)
                    for (int x = 0; x < bmp.Width; x++) { var c = bmp.GetPixel(x, y); px[i++] = c.ToArgb(); }
            }
            double[] f = Analysieren(px);
            if (f == null) { lock (sperre) status = "wartet auf Farbe"; return; }

            Dictionary<string, object> neu; bool ungleich;
            lock (sperre)
            {
                glatt = Glaetten(glatt, f);
                neu = Palette(glatt);
                status = "ok";
                // Übertragen wird NUR, wenn sich die Palette geändert hat. Der
                // Tonwert liegt im 5°-Raster, so schickt das gleitende Mittel nicht
                // dauernd kleine neue Werte.
                ungleich = letzte == null || Json.Text(letzte) != Json.Text(neu);
                // Leaving inside the lock skips sending when the palette's text form is unchanged.
                if (!ungleich) return;
                letzte = neu;
            }
            Senden(neu);
        }

        static void Senden(Dictionary<string, object> d)
        {
            var s = Zentrale.Server;
            if (s != null) s.Verteilen("spielfarbe", d);
        }

        // ---- die Auswertung -------------------------------------------------------

        // Der warme, kräftige Farbton wählen: je Bildpunkt Sättigung × Helligkeit,
        // in Fächer von zehn Grad sammeln, das Fach finden, dessen Nachbarn mit.
        // Es kommt nicht die häufigste Farbe (das wäre immer der graue Simulator),
        // sondern die, die sich im Lauf hervortut.
        public static double[] Analysieren(int[] argb)
        {
            if (argb == null || argb.Length == 0) return null;
            const int N = 36;
            var fach = new double[N]; var saet = new double[N];
            double gesamt = 0;
            foreach (int px in argb)
            {
                double r = ((px >> 16) & 255) / 255.0, g = ((px >> 8) & 255) / 255.0, b = (px & 255) / 255.0;
                double hell = Math.Max(r, Math.Max(g, b)), dun = Math.Min(r, Math.Min(g, b));
                double d = hell - dun;
                if (hell < 0.18 || d <= 0) continue;           // zu dunkel oder grau
                double sat = d / hell;
                if (sat < 0.22) continue;                      // fast grau
                // HSV hue in degrees. The % 6 term can go negative for the red case, which is why
                // it is shifted below.
                double h = hell == r ? 60 * (((g - b) / d) % 6)
                         : hell == g ? 60 * ((b - r) / d + 2)
                                     : 60 * ((r - g) / d + 4);
                if (h < 0) h += 360;
                // Strong, bright pixels count more. A pure red at full value weighs 1, and a pale
                // one counts less.
                double gew = sat * hell;
                // The % N keeps a hue that rounds up to exactly 360 in bin 0 instead of past the
                // end of the array.
                int i = ((int)(h / 10)) % N;
                fach[i] += gew; saet[i] += sat * gew; gesamt += gew;
            }
            // Average weight per pixel. If a mostly grey frame falls below 0.035, the frame yields
            // nothing and the previous palette stays.
            if (gesamt / argb.Length < 0.035) return null;     // kaum Farbe im Bild
            var rund = new double[N];
            // A circular 1-2-1 blur over the bins, so a hue split across two neighbouring bins
            // still wins. Bin 0 borrows from bin 35 and bin 35 from bin 0.
            for (int i = 0; i < N; i++) rund[i] = fach[(i + N - 1) % N] + 2 * fach[i] + fach[(i + 1) % N];
            int b1 = 0; for (int i = 1; i < N; i++) if (rund[i] > rund[b1]) b1 = i;
            int gegen = -1;                                    // der zweite Akzent, oft Rand oder Auge
            for (int i = 0; i < N; i++)
            {
                // Circular bin distance. Bins 2 and 34 are 4 apart, not 32.
                int w = Math.Min(Math.Abs(i - b1), N - Math.Abs(i - b1));
                // The second hue must be at least 5 bins (50°) away from the main one and carry at
                // least 18% of its blurred weight. Otherwise it stays -1.
                if (w >= 5 && rund[i] >= rund[b1] * 0.18 && (gegen < 0 || rund[i] > rund[gegen])) gegen = i;
            }
            double h1 = Mitte(fach, b1);
            // With no separate second hue, it falls back to 35° past the main one. For example,
            // 340 gives 15.
            double h2 = gegen >= 0 ? Mitte(fach, gegen) : (h1 + 35) % 360;
            // Mean saturation inside the winning bin, weighted the same way as the bins. If that
            // bin had no direct weight, 0.7 is used.
            double sa = fach[b1] > 0 ? saet[b1] / fach[b1] : 0.7;
            return new[] { h1, h2, sa };
        }

        // Winkel-Mittel des Fachs mit seinen Nachbarn (vektoriell, ohne Sprung am 360°/0°).
        static double Mitte(double[] fach, int k)
        {
            double c = 0, s = 0;
            for (int j = -1; j <= 1; j++)
            {
                int i = ((k + j) % 36 + 36) % 36; double w = fach[i];
                // Each bin is represented by its centre. Bin 3 sits at 35°.
                double a = (i * 10 + 5) * Math.PI / 180;
                c += w * Math.Cos(a); s += w * Math.Sin(a);
            }
            double ang = Math.Atan2(s, c) * 180 / Math.PI;
            return (ang + 360) % 360;
        }

        // Gleitendes Mittel zur Hälfte; der Winkel vektoriell, sonst springt er am 360°/0°.
        public static double[] Glaetten(double[] alt, double[] neu)
        {
            const double v = 0.5;
            // The copy keeps later smoothing from writing into the array the caller passed in.
            if (alt == null) return (double[])neu.Clone();
            return new[] { Winkel(alt[0], neu[0], v), Winkel(alt[1], neu[1], v), alt[2] + (neu[2] - alt[2]) * v };
        }

        static double Winkel(double a, double b, double t)
        {
            // Shortest signed turn from a to b, in -180..180. For a=350, b=10:
            // d=(20+540)%360-180=20, and with t=0.5 the result is 0 rather than 180.
            double d = ((b - a + 540) % 360) - 180;
            return ((a + d * t) % 360 + 360) % 360;
        }

        // Helligkeit aus der Stärke, Tonwert im 5°-Raster.
        public static Dictionary<string, object> Palette(double[] f)
        {
            double h1 = f[0], h2 = f[1], sa = f[2];
            // The strength is clamped to 0.62..0.95. For example, sa=0.7 gives 0.77. It goes into
            // Hex as the second argument, which is saturation there, with value fixed near 1.
            double saettigung = Math.Max(0.62, Math.Min(0.95, sa * 1.1));
            // Rounds to the 5° grid and wraps. 357.6 becomes 360, which wraps to 0, and h1+180
            // above 360 folds back as well. The grid keeps the comparison before sending from
            // firing on every small drift.
            Func<double, double> r = h => Math.Round(h / 5) * 5 % 360;
            return new Dictionary<string, object>
            {
                ["primaer"] = Hex(r(h1), saettigung, 1.00),
                ["sekundaer"] = Hex(r(h2), Math.Max(0.55, saettigung - 0.08), 0.98),
                ["akzent"] = Hex(r(h1 + 180), Math.Max(0.6, saettigung), 1.00),
            };
        }

        public static string Hex(double h, double s, double v)
        {
            double c = v * s, x = c * (1 - Math.Abs((h / 60) % 2 - 1)), m = v - c;
            double r, g, b;
            if (h < 60) { r = c; g = x; b = 0; }
            else if (h < 120) { r = x; g = c; b = 0; }
            else if (h < 180) { r = 0; g = c; b = x; }
            else if (h < 240) { r = 0; g = x; b = c; }
            else if (h < 300) { r = x; g = 0; b = c; }
            else { r = c; g = 0; b = x; }
            Func<double, string> f = w => ((int)Math.Round((w + m) * 255)).ToString("X2", System.Globalization.CultureInfo.InvariantCulture);
            return "#" + f(r) + f(g) + f(b);
        }
    }
}

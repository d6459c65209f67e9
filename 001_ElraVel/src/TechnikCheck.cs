/*
 * Checks whether the setup is ready to stream and returns a list of check items with a status and
 * advice, without changing any setting except through the explicit bitrate setter. Pruefen runs
 * the checks in a fixed order: platform connections, open overlay pages, a real upload test, then,
 * if the license allows OBS access and OBS is connected, microphone, camera, canvas, bitrate and
 * frame drops via OBS requests. The measured upload drives the recommended bitrate, and that value
 * is reused by the later canvas, bitrate and advice checks. PegelMessen listens to OBS volume
 * events for a few seconds, and BitrateSetzen writes the simple-mode video bitrate back to OBS.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ElraVel
{
    /// <summary>Bringt die Technik vor dem Stream auf Vordermann: Upload, Bitrate, Mikro, OBS.
    /// Nichts wird geändert, GlowCast zeigt nur und zeigt auf den Knopf.</summary>
    public static class TechnikCheck
    {
        /// <summary>Ziel des Uploadtests. Die Seite nimmt 1,5-MB-Bloecke an.</summary>
        public const int UploadBlockBytes = 1500000;
        /// <summary>
        /// Three blocks of UploadBlockBytes make 4,500,000 bytes per test, which is 36,000,000
        /// bits.
        /// </summary>
        public const int UploadBloecke = 3;

        /// <summary>Twitch nimmt höchstens 6000 kbps an.</summary>
        public const int TwitchMaxKbps = 6000;

        /// <summary>
        /// One shared client serves every upload test.
        /// </summary>
        static readonly HttpClient http = Netz.Client();
        /// <summary>Dazu schicken wir die Bloecke. Auf der Seite liegt ein eigener Empfänger.</summary>
        public static string UploadAdresse = "https://speedtest.example/api/upload";

        /// <summary>Was dein Upload für den Stream trägt (Mbit → kbps).</summary>
        public static int EmpfohleneBitrate(double uploadMbit)
        {
            // Covers both a zero result and the -1 error value from UploadMessen, so a failed test
            // yields 0 and the later checks skip every comparison that needs a recommendation.
            if (uploadMbit <= 0) return 0;
            // 25 % Luft für Schwankungen, 160 kbps hinten raus für den Ton
            double kbps = uploadMbit * 1000 * 0.75 - 160;
            // Rounds down to whole hundreds and clamps to 0..TwitchMaxKbps. Example: 4 Mbit gives
            // 3000 − 160 = 2840, which becomes 2800; 10 Mbit gives 7340, capped to 6000; 0.2 Mbit
            // gives −10, which floors to −100 and clamps to 0.
            return (int)Math.Max(0, Math.Min(TwitchMaxKbps, Math.Floor(kbps / 100) * 100));
        }

        /// <summary>
        /// Maps a bitrate to the highest label whose lower bound it reaches, so 2800 gives "480p30"
        /// and 4500 gives "720p60"; below 1500 it returns a text instead of a resolution.
        /// </summary>
        public static string EmpfohleneAufloesung(int kbps)
        {
            if (kbps >= TwitchMaxKbps) return "1080p60";
            if (kbps >= 4500) return "720p60";
            if (kbps >= 3000) return "720p30";
            if (kbps >= 1500) return "480p30";
            return "zu wenig für GlowCast";
        }

        /// <summary>Echter Upload-Test: drei 1,5-MB-Bloecke hintereinander hochladen.
        ///  -1 bei Fehler.</summary>
        public static async Task<double> UploadMessen(System.Threading.CancellationToken tok)
        {
            // Cancellation is rethrown, while any other failure, including an HTTP error status,
            // ends the test with -1.
            try
            {
                var block = new byte[UploadBlockBytes];
                // Random content keeps the payload from being shrunk by compression along the way.
                new Random().NextBytes(block);
                long gesamt = 0;
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Blocks are sent one after another on the same stopwatch, so the time covers all
                // three requests including their responses.
                for (int i = 0; i < UploadBloecke; i++)
                {
                    using (var content = new ByteArrayContent(block))
                    {
                        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                        using (var resp = await http.PostAsync(UploadAdresse, content, tok))
                        {
                            // A single failed block aborts the whole measurement; no partial
                            // result is reported.
                            if (!resp.IsSuccessStatusCode) return -1;
                            gesamt += block.Length;
                        }
                    }
                }
                // The 0.05 s floor prevents a division by zero on an implausibly fast run.
                double sek = Math.Max(0.05, sw.Elapsed.TotalSeconds);
                // Bits per second in Mbit, one decimal. Example: 36,000,000 bits in 6 s gives 6.0.
                return Math.Round(gesamt * 8.0 / sek / 1000000.0, 1);
            }
            catch (OperationCanceledException) { throw; }
            catch { return -1; }
        }

        /// <summary>Führt alle Prüfungen aus und liefert die Prüfpunkte. Vor der Mikro-Messung
        ///  wird sprechen aufgerufen, damit die Seite eine Sprechhilfe zeigen kann.
        ///  Ohne OBS werden die direkten Messungen übersprungen.</summary>
        public static async Task<List<Pruefpunkt>> Pruefen(Steuerung st, Action sprechen, System.Threading.CancellationToken tok)
        {
            var punkte = new List<Pruefpunkt>();
            // Only the format field of the current settings is read further down.
            var e = st.Aktuell;

            // Plattform verbunden? Die entscheidende Frage vor jedem Stream.
            var aktiv = new List<string>();
            if (st.Twitch.Zustand == Zustand.Verbunden) aktiv.Add("Twitch");
            if (st.YouTube.Zustand == Zustand.Verbunden) aktiv.Add("YouTube");
            if (st.Kick.Zustand == Zustand.Verbunden) aktiv.Add("Kick");
            if (st.TikFinity.Zustand == Zustand.Verbunden) aktiv.Add("TikTok LIVE");
            punkte.Add(aktiv.Count > 0
                ? new Pruefpunkt("plattform", "ok", Sprache.T("Plattform verbunden"), Sprache.T("Chat und Alerts kommen von: {0}.", string.Join(", ", aktiv)))
                : new Pruefpunkt("plattform", "problem", Sprache.T("Keine Plattform verbunden"), Sprache.T("Ohne Verbindung gibt es keinen Chat und keine Alerts. Trag im Reiter „Plattformen“ deinen Kanal ein.")) { Aktion = "reiter:plattformen" });

            // Overlays in OBS: nur was tatsächlich gerade läuft, zählt
            var seiten = st.Server != null ? st.Server.ObsSeiten() : new List<string>();
            punkte.Add(seiten.Count > 0
                ? new Pruefpunkt("overlays", "ok", Sprache.T("Overlays in OBS"), Sprache.T("{0} Overlay-Seiten sind gerade in OBS geöffnet.", seiten.Count))
                : new Pruefpunkt("overlays", "problem", Sprache.T("Keine Overlays in OBS"), Sprache.T("Kopier im Reiter „Overlays“ eine Adresse und füg sie in OBS als Browserquelle ein. Mit Pro legt GlowCast alle Szenen mit einem Klick an.")) { Aktion = "reiter:overlays" });

            // The upload runs before the license and OBS checks, so every caller gets an upload
            // item even without OBS.
            double upload = await TechnikCheck.UploadMessen(tok);
            int empfohlen = TechnikCheck.EmpfohleneBitrate(upload);
            // Because -1 maps to a recommendation of 0, this branch must test the raw upload
            // value, not the recommendation.
            if (upload < 0)
                punkte.Add(new Pruefpunkt("upload", "hinweis", Sprache.T("Upload nicht messbar"), Sprache.T("Die Messung hat speedtest.example nicht erreicht. Prüf deine Internetverbindung und versuch es noch einmal.")));
            else if (empfohlen < 1500)
                punkte.Add(new Pruefpunkt("upload", "problem", Sprache.T("Upload: {0} Mbit/s", upload.ToString("0.0", Sprache.Kultur)), Sprache.T("Das reicht kaum für einen flüssigen Stream. Nutz ein Netzwerkkabel statt WLAN und schließ Downloads und Cloud-Programme.")));
            else
                punkte.Add(new Pruefpunkt("upload", "ok", Sprache.T("Upload: {0} Mbit/s", upload.ToString("0.0", Sprache.Kultur)),
                    Sprache.T("Empfohlen: höchstens {0} kbps Video-Bitrate bei {1}. Multistreamst du über OBS an mehrere Plattformen gleichzeitig, teilt sich der Upload auf.", empfohlen, TechnikCheck.EmpfohleneAufloesung(empfohlen))));

            var o = st.Obs;
            // Without the license the result ends here, with advice that falls back to 3000 kbps
            // when no recommendation exists.
            if (!Lizenz.ObsFrei)
            {
                punkte.Add(new Pruefpunkt("obs", "pro", Sprache.T("Mikro, Bitrate und Leistung in OBS"),
                    Sprache.T("Mit Pro prüft GlowCast das direkt in OBS. Ohne Pro: In OBS unter Einstellungen → Ausgabe die Video-Bitrate auf höchstens {0} kbps stellen und beim Sprechen auf den Pegel im Audio-Mixer achten.", empfohlen > 0 ? empfohlen : 3000)));
                return punkte;
            }
            // Without a live OBS connection the result ends after the platform, overlay and upload
            // items.
            if (o == null || !o.Verbunden)
            {
                punkte.Add(new Pruefpunkt("obs", "problem", Sprache.T("OBS nicht verbunden"), Sprache.T("Verbinde OBS im Reiter „OBS“, dann prüft GlowCast auch Mikro, Bitrate und Leistung.")) { Aktion = "reiter:obs" });
                return punkte;
            }

            var obs = o.Verbindung;
            // Wraps each OBS request so a thrown error becomes null and one failing request does
            // not abort the remaining checks.
            Func<string, Dictionary<string, object>, Task<Dictionary<string, object>>> f = async (typ, daten) =>
            {
                try { return await obs.Anfrage(typ, daten); } catch { return null; }
            };

            // Mikrofon: gibt es eins, ist es aufgedreht, und kommt ein Signal an?
            var spez = await f("GetSpecialInputs", null);
            string mic = Json.Str(spez, "mic1");
            // An empty or missing name for the first special mic input counts as no microphone.
            if (string.IsNullOrEmpty(mic))
                punkte.Add(new Pruefpunkt("mikro", "problem", Sprache.T("Kein Mikrofon in OBS"), Sprache.T("Wähl in OBS unter Einstellungen → Audio dein Mikrofon bei „Mikrofon/AUX-Audio“ aus.")));
            else
            {
                var stumm = await f("GetInputMute", new Dictionary<string, object> { { "inputName", mic } });
                // Only an explicit boolean true counts as muted; a missing or failed reply
                // proceeds to the level measurement.
                if (Json.Hole(stumm, "inputMuted") is bool b && b)
                    punkte.Add(new Pruefpunkt("mikro", "problem", Sprache.T("Mikrofon ist stumm"), Sprache.T("„{0}“ ist im OBS-Audio-Mixer stummgeschaltet. Klick dort auf das Lautsprecher-Symbol.", mic)));
                else
                {
                    // Called before the measurement starts so the user is speaking while levels
                    // are collected.
                    if (sprechen != null) sprechen();
                    double peak = await TechnikCheck.PegelMessen(o, mic, 5000, tok);
                    // PegelMessen returns −100 when no level above zero arrived, so that case
                    // lands here; between −40 and −3 dB the level counts as fine.
                    if (peak <= -90)
                        punkte.Add(new Pruefpunkt("mikro", "problem", Sprache.T("Mikrofon: kein Ton"), Sprache.T("„{0}“ war während der Messung still. Prüf, ob das richtige Gerät ausgewählt ist und ob Windows den Zugriff erlaubt.", mic)));
                    else if (peak < -40)
                        punkte.Add(new Pruefpunkt("mikro", "hinweis", Sprache.T("Mikrofon sehr leise ({0} dB)", Math.Round(peak)), Sprache.T("Sprich näher am Mikrofon oder dreh den Regler von „{0}“ im OBS-Audio-Mixer höher. Gut sind Spitzen zwischen −20 und −6 dB.", mic)));
                    else if (peak > -3)
                        punkte.Add(new Pruefpunkt("mikro", "hinweis", Sprache.T("Mikrofon übersteuert ({0} dB)", Math.Round(peak)), Sprache.T("Dreh den Regler von „{0}“ etwas herunter, sonst klingt deine Stimme verzerrt. Gut sind Spitzen zwischen −20 und −6 dB.", mic)));
                    else
                        punkte.Add(new Pruefpunkt("mikro", "ok", Sprache.T("Mikrofon: {0} dB", Math.Round(peak)), Sprache.T("„{0}“ ist gut zu hören.", mic)));
                }
            }

            // Kamera vorhanden?
            var quellen = await f("GetInputList", null);
            var liste = Json.Hole(quellen, "inputs") as IEnumerable;
            // Looks for the common camera input kinds on Windows, macOS and Linux; the unversioned
            // kind is preferred so versioned kind names still match.
            bool kam = liste != null && liste.Cast<object>().Any(x =>
            {
                string art = Json.Str(x, "unversionedInputKind") ?? Json.Str(x, "inputKind") ?? "";
                return art == "dshow_input" || art == "av_capture_input" || art == "v4l2_input";
            });
            punkte.Add(kam
                ? new Pruefpunkt("kamera", "ok", Sprache.T("Kamera eingerichtet"), Sprache.T("In OBS gibt es eine Kamera-Quelle."))
                : new Pruefpunkt("kamera", "hinweis", Sprache.T("Keine Kamera"), Sprache.T("Das ist in Ordnung. Viele Zuschauer bleiben aber länger, wenn sie dein Gesicht sehen – schon eine einfache Webcam hilft.")));

            // Bild-Format und Auflösung gegen OBS
            var v = await f("GetVideoSettings", null);
            if (v != null)
            {
                int leinW = (int)(Json.Zahl(Json.Hole(v, "baseWidth")) ?? 0);
                int leinH = (int)(Json.Zahl(Json.Hole(v, "baseHeight")) ?? 0);
                int outW = (int)(Json.Zahl(Json.Hole(v, "outputWidth")) ?? 0);
                int outH = (int)(Json.Zahl(Json.Hole(v, "outputHeight")) ?? 0);
                // The denominator is kept at least 1. Example: 60000/1001 gives about 59.94, shown
                // rounded as 60.
                double fps = (Json.Zahl(Json.Hole(v, "fpsNumerator")) ?? 0) / Math.Max(1, Json.Zahl(Json.Hole(v, "fpsDenominator")) ?? 1);
                bool glHoch = e.format == "hoch";
                bool obsHoch = leinH > leinW;
                // A zero canvas width means the settings could not be read, so no orientation
                // mismatch is reported then.
                if (leinW > 0 && glHoch != obsHoch)
                    punkte.Add(new Pruefpunkt("leinwand", "problem", Sprache.T("Format passt nicht"),
                        glHoch ? Sprache.T("GlowCast ist auf Hochformat gestellt, die OBS-Leinwand ist aber {0}×{1}. Stell in OBS unter Einstellungen → Video 1080×1920 ein oder schalte GlowCast auf Querformat.", leinW, leinH)
                               : Sprache.T("Die OBS-Leinwand ist hochkant ({0}×{1}), GlowCast aber auf Querformat. Stell GlowCast im Reiter „Design“ auf Hochformat oder OBS auf 1920×1080.", leinW, leinH)) { Aktion = "reiter:design" });
                else if (empfohlen > 0 && outH >= 1080 && empfohlen < 4500 && !obsHoch)
                    punkte.Add(new Pruefpunkt("leinwand", "hinweis", Sprache.T("Ausgabe {0}×{1} bei {2} fps", outW, outH, Math.Round(fps)), Sprache.T("Für deinen Upload ist {0} besser. Stell in OBS unter Einstellungen → Video die Ausgabe-Auflösung auf 1280×720.", EmpfohleneAufloesung(empfohlen))));
                else if (leinW > 0)
                    punkte.Add(new Pruefpunkt("leinwand", "ok", Sprache.T("Ausgabe {0}×{1} bei {2} fps", outW, outH, Math.Round(fps)), Sprache.T("Passt zu deinem Format.")));
            }

            // Bitrate und Ausgabemodus
            var profil = await f("GetProfileParameter", new Dictionary<string, object> { { "parameterCategory", "Output" }, { "parameterName", "Mode" } });
            string modus = Json.Str(profil, "parameterValue");
            // Only the simple output mode keeps the video bitrate where it can be read; a null
            // mode from a failed request adds no bitrate item at all.
            if (modus == "Simple")
            {
                var rate = await f("GetProfileParameter", new Dictionary<string, object> { { "parameterCategory", "SimpleOutput" }, { "parameterName", "VBitrate" } });
                string wert = Json.Str(rate, "parameterValue");
                // When no value is stored in the profile, the default value from the reply is used
                // instead.
                if (wert == null)
                {
                    var std = await f("GetProfileParameter", new Dictionary<string, object> { { "parameterCategory", "SimpleOutput" }, { "parameterName", "VBitrate" } });
                    wert = Json.Str(std, "defaultParameterValue");
                }
                // Parsed with the invariant culture because OBS stores the value as a plain digit
                // string; unparsable or zero values add no item.
                if (int.TryParse(wert, NumberStyles.Integer, CultureInfo.InvariantCulture, out int kbps) && kbps > 0)
                {
                    // Example with a 2800 kbps recommendation: 4000 is too high, 2000 is below
                    // min(2500, 2800) and counts as low, 2600 is fine. The action carries the
                    // recommended value.
                    if (empfohlen > 0 && kbps > empfohlen)
                        punkte.Add(new Pruefpunkt("bitrate", "problem", Sprache.T("Bitrate zu hoch: {0} kbps", kbps), Sprache.T("Dein Upload schafft sicher {0} kbps. Mit mehr ruckelt der Stream für deine Zuschauer.", empfohlen)) { Aktion = "bitrate:" + empfohlen });
                    else if (empfohlen > 0 && kbps < Math.Min(2500, empfohlen))
                        punkte.Add(new Pruefpunkt("bitrate", "hinweis", Sprache.T("Bitrate niedrig: {0} kbps", kbps), Sprache.T("Du könntest bis {0} kbps gehen, das Bild wird dann schärfer.", empfohlen)) { Aktion = "bitrate:" + empfohlen });
                    else
                        punkte.Add(new Pruefpunkt("bitrate", "ok", Sprache.T("Bitrate: {0} kbps", kbps), empfohlen > 0 ? Sprache.T("Passt zu deinem Upload (empfohlen höchstens {0} kbps).", empfohlen) : Sprache.T("In OBS eingestellt.")));
                }
            }
            else if (modus != null)
                punkte.Add(new Pruefpunkt("bitrate", "hinweis", Sprache.T("Bitrate selbst prüfen"), Sprache.T("OBS steht auf dem erweiterten Ausgabemodus, dort kann GlowCast die Bitrate nicht lesen. Stell sie unter Einstellungen → Ausgabe → Streaming auf höchstens {0} kbps.", empfohlen > 0 ? empfohlen : 3000)));

            // Dropped Frames und CPU
            var s1 = await f("GetStats", null);
            // The stats counters are cumulative, so two samples three seconds apart give the
            // frames of just that window; cancellation throws out of this delay.
            await Task.Delay(3000, tok);
            var s2 = await f("GetStats", null);
            if (s1 != null && s2 != null)
            {
                Func<string, double> d = k => (Json.Zahl(Json.Hole(s2, k)) ?? 0) - (Json.Zahl(Json.Hole(s1, k)) ?? 0);
                double renderVerl = d("renderSkippedFrames");
                double renderGes = d("renderTotalFrames");
                double outVerl = d("outputSkippedFrames");
                double outGes = d("outputTotalFrames");
                // CPU usage comes only from the second sample, since it is a current value, not a
                // counter.
                double cpu = Json.Zahl(Json.Hole(s2, "cpuUsage")) ?? 0;

                // Takes the worse of the render and output skip ratios. Example: 6 skipped of 180
                // gives 0.033, reported as 3.3 %, above the 2 % limit.
                double anteil = Math.Max(renderGes > 0 ? renderVerl / renderGes : 0, outGes > 0 ? outVerl / outGes : 0);
                if (anteil > 0.02)
                    punkte.Add(new Pruefpunkt("leistung", "problem", Sprache.T("PC kommt nicht hinterher"), Sprache.T("{0} % der Bilder wurden gerade übersprungen. Schließ andere Programme, senk die Ausgabe-Auflösung oder stell im Spiel ein Bildraten-Limit ein.", Math.Round(anteil * 100, 1))));
                else if (cpu > 80)
                    punkte.Add(new Pruefpunkt("leistung", "hinweis", Sprache.T("OBS braucht viel Rechenleistung ({0} %)", Math.Round(cpu)), Sprache.T("Nutzt du den Encoder x264, stell in OBS auf einen Hardware-Encoder (NVENC, AMF oder QuickSync) um.")));
                else
                    punkte.Add(new Pruefpunkt("leistung", "ok", Sprache.T("Leistung in Ordnung"), Sprache.T("OBS hat in den letzten Sekunden keine Bilder übersprungen.")));
            }

            return punkte;
        }

        /// <summary>Höchster Dezibel-Wert, der in dieser Zeit in OBS angekommen ist. Spitze,
        ///  nicht Durchschnitt, denn der Knackpunkt ist das Übersteuern.</summary>
        static async Task<double> PegelMessen(ObsDienst o, string quelle, int dauerMs, System.Threading.CancellationToken tok)
        {
            // Holds the highest linear level seen; 0 means nothing arrived.
            double spitze = 0;
            object sperre = new object();
            Action<string, Dictionary<string, object>> handler = (typ, d) =>
            {
                // The handler sees every OBS event, so all types other than volume meters are
                // ignored.
                if (typ != "InputVolumeMeters") return;
                var inputs = Json.Hole(d, "inputs") as IEnumerable;
                if (inputs == null) return;
                var meter = System.Linq.Enumerable.OfType<Dictionary<string, object>>(inputs)
                            .FirstOrDefault(x => Json.Str(x, "inputName") == quelle);
                if (meter == null) return;
                var levels = Json.Hole(meter, "inputLevelsMul") as IEnumerable;
                if (levels == null) return;
                foreach (var kanal in levels)
                {
                    // Each channel is a list of level values; the second entry is taken, and
                    // channels with fewer than two entries are skipped.
                    var list = (kanal as IEnumerable)?.Cast<object>().ToList();
                    if (list == null || list.Count <= 1) continue;
                    double spitze_k = Json.Zahl(list[1]) ?? 0;
                    // The lock guards the shared peak because events can arrive while the result
                    // is read after the wait.
                    lock (sperre) { if (spitze_k > spitze) spitze = spitze_k; }
                }
            };
            o.Verbindung.EreignisEmpfangen += handler;
            try
            {
                // Der Pegelmesser meldet nur bei Abos der hohen Taktung
                await o.Verbindung.ZusatzAboSetzen(ObsVerbindung.AboPegel);
                await Task.Delay(dauerMs, tok);
            }
            finally
            {
                // Unsubscribes and calls AudioPegel.Anwenden even on cancellation or error, so the
                // handler never outlives the measurement.
                o.Verbindung.EreignisEmpfangen -= handler;
                AudioPegel.Anwenden();
            }
            double ergebnis;
            lock (sperre) { ergebnis = spitze; }
            // Converts the linear peak to dB, for example 0.5 gives −6.0; no signal yields −100,
            // which Pruefen treats as silence.
            return ergebnis <= 0 ? -100 : Math.Round(20 * Math.Log10(ergebnis), 1);
        }

        /// <summary>Setzt die Bitrate in OBS auf einen Wert.</summary>
        public static async Task<bool> BitrateSetzen(ObsDienst o, int kbps)
        {
            // Refuses while live, when not connected, or outside 500..50000 kbps, returning false
            // without contacting OBS.
            if (o == null || !o.Verbunden || o.Live || kbps < 500 || kbps > 50000) return false;
            try
            {
                // Writes only the simple output mode setting, as an invariant digit string,
                // matching where Pruefen reads it.
                await o.Verbindung.Anfrage("SetProfileParameter", new Dictionary<string, object>
                {
                    { "parameterCategory", "SimpleOutput" },
                    { "parameterName", "VBitrate" },
                    { "parameterValue", kbps.ToString(CultureInfo.InvariantCulture) }
                });
                // True means the request did not throw; the reply content is not inspected.
                return true;
            }
            catch { return false; }
        }
    }
}

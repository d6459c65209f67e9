/*
 * Turns microphone speech into live caption messages while captions are switched on and the
 * licence is premium. Anwenden compares the wanted state and recognizer kind with the running
 * worker, then stops, starts or restarts it. Starten runs Laufen on a background MTA thread, and
 * Laufen calls Online or Offline in a retry loop. Both recognizers pass hypotheses and final
 * results to Melden, which masks blocked words, throttles interim text and sends numbered
 * "untertitel" messages through Zentrale.Server. The lock sperre guards the worker, the state text
 * and the counters shared between the public properties and the recognizer callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Globalization;
using System.Windows;
using Windows.Media.SpeechRecognition;
using Windows.Globalization;

namespace ElraVel
{
    public class UntertitelEinst
    {
        public bool aktiv;
        // "offline" = Erkenner aus dem System.Speech-Paket, komplett im PC.
        // Jeder andere Wert = Windows-Spracherkenner (WinRT, Diktat).
        public string art = "windows";
        public string pos = "unten";
        public int haltenSek = 4;
    }

    // Live-Untertitel aus dem Mikrofon (Premium). Der Spracherkenner liefert den
    // gesprochenen Text; der wird gesaeubert und per "untertitel"-Meldung an alle
    // Senken des Servers verteilt.
    //
    // Zwei Wege, gleicher Text: der Windows-Spracherkenner (WinRT SpeechRecognizer,
    // Diktat) und der Offline-Erkenner aus dem System.Speech-Paket (DictationGrammar,
    // Standardmikrofon).
    public static class Untertitel
    {
        // HRESULT 0x80045509: Windows verweigert die Spracherkennung wegen der
        // Datenschutzeinstellung - siehe Laufen().
        public const int PrivatsphaereAus = unchecked((int)0x80045509);

        // liefert die aktuellen Einstellungen
        public static Func<Einstellungen> Einst;

        private static readonly object sperre = new object();
        /// <summary>
        /// Only Stoppen clears this, so a worker that exited after a privacy refusal still counts
        /// as running for Anwenden.
        /// </summary>
        private static Thread arbeiter;
        /// <summary>
        /// Volatile because Melden reads it from recognizer callbacks without taking the lock.
        /// </summary>
        private static volatile bool soll;
        private static string zustand = "aus";          // aus | startet | laeuft | privatsphaere | keinmikro | fehler: ...
        /// <summary>
        /// The kind the current worker was started with; Anwenden restarts the worker when the
        /// wanted kind differs.
        /// </summary>
        private static string laufendeArt;
        /// <summary>
        /// Id for the next final text; interim texts carry the id of the final they lead up to.
        /// </summary>
        private static int nr;
        private static DateTime letzterZwischenstand;
        private static string letzterText;

        public static string Zustand { get { lock (sperre) { return zustand; } } }
        public static string LetzterText { get { lock (sperre) { return letzterText; } } }

        // An = Untertitel eingeschaltet und Premium.
        private static bool An
        {
            get
            {
                Einstellungen e = Einst != null ? Einst() : null;
                return e != null && e.liveUntertitel.aktiv && Lizenz.Premium;
            }
        }

        /// <summary>
        /// Returns early when the state already matches: on with the same kind running, or off with
        /// no worker. Otherwise it stops any worker and starts a fresh one if wanted, so switching
        /// from windows to offline restarts.
        /// </summary>
        public static void Anwenden()
        {
            Einstellungen e = Einst != null ? Einst() : null;
            bool wollen = An;
            string wunsch = e == null ? null : e.liveUntertitel.art;

            lock (sperre)
            {
                if (wollen && arbeiter != null && wunsch == laufendeArt) return;
                if (!wollen && arbeiter == null) return;
            }
            // Stoppen runs outside the lock because it joins the worker, and the worker needs the
            // lock in Laeuft and Setzen.
            Stoppen();
            if (wollen) Starten(wunsch);
        }

        private static void Starten(string art)
        {
            lock (sperre)
            {
                // arbeiter is assigned under the lock before Start, so the new thread's first
                // Laeuft(ich) already sees itself as the current worker.
                soll = true;
                laufendeArt = art;
                zustand = "startet";
                // Erkennung in einem eigenen MTA-Hintergrundthread
                arbeiter = new Thread(() => Laufen(art)) { IsBackground = true, Name = "Untertitel" };
                arbeiter.SetApartmentState(ApartmentState.MTA);
                arbeiter.Start();
            }
        }

        /// <summary>
        /// Clears soll and arbeiter first so the worker's Laeuft checks fail, then waits up to 4 s.
        /// The states privatsphaere, keinmikro and fehler are kept so their hint stays visible.
        /// </summary>
        public static void Stoppen()
        {
            Thread t;
            lock (sperre)
            {
                soll = false;
                t = arbeiter; arbeiter = null; laufendeArt = null;
            }
            // hoechstens 4 s auf den Arbeiter warten
            if (t != null && !t.Join(4000)) Protokoll.Schreibe("Untertitel: Arbeiter hängt");
            lock (sperre) { if (zustand == "laeuft" || zustand == "startet") zustand = "aus"; }
        }

        private static void Setzen(string z) { lock (sperre) { zustand = z; } }

        // true, solange der angegebene Thread der aktuelle Arbeiter ist und laufen soll
        private static bool Laeuft(Thread t) { lock (sperre) { return soll && arbeiter == t; } }

        private static void Laufen(string art)
        {
            // Retries after any error or an ended session for as long as this thread is still the
            // wanted worker, with a 2 s pause per round.
            Thread ich = Thread.CurrentThread;
            // Comparing with the captured thread lets an old worker end even after a newer Starten
            // has set soll back to true.
            while (Laeuft(ich))
            {
                try
                {
                    if (art == "offline") Offline(); else Online();
                }
                catch (Exception ex)
                {
                    // Datenschutz verweigert: nur den Hinweis zeigen und den Versuch sein lassen
                    if (ex.HResult == PrivatsphaereAus || (ex.Message ?? "").Contains("privacy"))
                    {
                        // A privacy refusal ends this worker instead of retrying every 2 s, and
                        // the state stays privatsphaere until the worker is replaced.
                        Setzen("privatsphaere");
                        break;
                    }
                    Setzen("fehler: " + ex.Message.Split('\n')[0].Trim());
                    Protokoll.Schreibe("Untertitel: " + ex.Message);
                }
                // ruhiger Herzschlag: nicht sofort zurueck, sonst dreht sich die Schleife bei einem Dauerfehler ohne Pause
                for (int i = 0; i < 20 && Laeuft(ich); i++) Thread.Sleep(100);
            }
        }

        // WinRT-Async abwarten (hoechstens 15 s); der Arbeiter ist ein eigener Thread
        private static void Warten(Windows.Foundation.IAsyncInfo op)
        {
            // Polls the status every 10 ms; after 15 s the operation is cancelled and a
            // TimeoutException is thrown.
            DateTime ende = DateTime.UtcNow.AddSeconds(15);
            while (op.Status == Windows.Foundation.AsyncStatus.Started)
            {
                if (DateTime.UtcNow > ende)
                {
                    op.Cancel();
                    throw new System.TimeoutException();
                }
                Thread.Sleep(10);
            }
            // On an Error or Canceled end, the operation's own error is rethrown if present;
            // otherwise an InvalidOperationException names the status.
            if (op.Status != Windows.Foundation.AsyncStatus.Completed)
            {
                Exception fehler = op.ErrorCode;
                if (fehler != null) throw fehler;
                throw new InvalidOperationException("WinRT " + op.Status);
            }
        }

        // Erste unterstuetzte Sprache fuer Themen-Erkennung (online). Bevorzugt
        // Deutsch/Englisch je nach Einstellung, sonst die Systemsprache.
        private static Language Sprachwahl()
        {
            // Any setting except "en" yields de-DE. Example: if only de-AT is supported, the exact
            // match fails and the prefix "de" picks de-AT. With no match at all, the system speech
            // language is used.
            string wunsch = Einst().sprache == "en" ? "en-US" : "de-DE";
            Language l = SpeechRecognizer.SupportedTopicLanguages
                .FirstOrDefault(x => x.LanguageTag.Equals(wunsch, StringComparison.OrdinalIgnoreCase))
                ?? SpeechRecognizer.SupportedTopicLanguages
                    .FirstOrDefault(x => x.LanguageTag.StartsWith(wunsch.Substring(0, 2), StringComparison.OrdinalIgnoreCase));
            return l ?? SpeechRecognizer.SystemSpeechLanguage;
        }

        // Online: eingebauter Windows-Spracherkenner (WinRT, Diktat)
        private static void Online()
        {
            using (SpeechRecognizer erkenner = new SpeechRecognizer(Sprachwahl()))
            {
                erkenner.Constraints.Add(new SpeechRecognitionTopicConstraint(
                    SpeechRecognitionScenario.Dictation, "untertitel"));
                var comp = erkenner.CompileConstraintsAsync();
                Warten(comp);
                if (comp.GetResults().Status != SpeechRecognitionResultStatus.Success)
                    throw new InvalidOperationException(comp.GetResults().Status.ToString());

                SpeechContinuousRecognitionSession session = erkenner.ContinuousRecognitionSession;
                // The 12 h silence timeout keeps the session alive through pauses in speech.
                session.AutoStopSilenceTimeout = TimeSpan.FromHours(12);

                // Completed sets this, so the wait loop exits and Laufen starts a new round after
                // its pause.
                bool beendet = false;

                erkenner.HypothesisGenerated += (x, e) =>
                {
                    // Live-Zwischenstand (darf spaeter korrigiert werden)
                    Melden(e.Hypothesis.Text, false);
                };
                session.ResultGenerated += (x, e) =>
                {
                    if (e.Result.Status == SpeechRecognitionResultStatus.Success
                        && e.Result.Confidence != SpeechRecognitionConfidence.Rejected)
                        Melden(e.Result.Text, true);
                };
                session.Completed += (x, e) =>
                {
                    beendet = true;
                    // Mikrofon nicht verfuegbar: eigener Hinweis statt Fehler
                    if (e.Status == SpeechRecognitionResultStatus.MicrophoneUnavailable)
                        Setzen("keinmikro");
                };
                Warten(session.StartAsync());
                Setzen("laeuft");

                while (Laeuft(Thread.CurrentThread) && !beendet) Thread.Sleep(100);
                // A session that has already completed is not stopped again; stop errors are
                // ignored because the recognizer is disposed right after.
                if (!beendet)
                {
                    try { Warten(session.StopAsync()); } catch { }
                }
            }
        }

        // Offline: System.Speech-Erkenner im PC + Standardmikrofon
        private static void Offline()
        {
            bool deutsch = Einst().sprache != "en";
            var kultur = CultureInfo.GetCultureInfo(deutsch ? "de-DE" : "en-US");
            var installiert = System.Speech.Recognition.SpeechRecognitionEngine.InstalledRecognizers();
            // Fallback order: exact culture name, then the same two-letter language, then the
            // first installed recognizer.
            var info = installiert.FirstOrDefault(x => x.Culture.Name == kultur.Name)
                ?? installiert.FirstOrDefault(x => x.Culture.TwoLetterISOLanguageName == kultur.TwoLetterISOLanguageName)
                ?? installiert.FirstOrDefault();
            if (info == null)
                throw new InvalidOperationException(Sprache.T("Auf diesem PC ist keine Offline-Spracherkennung installiert."));

            using (var erkenner = new System.Speech.Recognition.SpeechRecognitionEngine(info))
            {
                erkenner.LoadGrammar(new System.Speech.Recognition.DictationGrammar());
                // Without a usable default microphone it reports keinmikro and returns, so Laufen
                // tries again after its 2 s pause.
                try { erkenner.SetInputToDefaultAudioDevice(); }
                catch (Exception) { Setzen("keinmikro"); return; }

                erkenner.SpeechHypothesized += (x, e) => Melden(e.Result.Text, false);
                erkenner.SpeechRecognized += (x, e) =>
                {
                    // Final results below 0.3 confidence are dropped; hypotheses pass without a
                    // threshold.
                    if (e.Result.Confidence >= 0.3f) Melden(e.Result.Text, true);
                };
                erkenner.RecognizeAsync(System.Speech.Recognition.RecognizeMode.Multiple);
                Setzen("laeuft");

                while (Laeuft(Thread.CurrentThread)) Thread.Sleep(100);
                erkenner.RecognizeAsyncCancel();
            }
        }

        // Saeubern: gesperrte Woerter werden zu ***.
        public static string Saeubern(string text, string gesperrt)
        {
            // The text first goes through Ereignis.Saeubern with the argument 300; a null result
            // becomes an empty string.
            string t = Ereignis.Saeubern(text ?? "", 300) ?? "";
            // The block list is split on comma, semicolon and newline; entries are trimmed and
            // empty ones dropped.
            foreach (string wort in (gesperrt ?? "").Split(new[] { ',', ';', '\n' }, System.StringSplitOptions.RemoveEmptyEntries)
                                                    .Select(x => x.Trim()).Where(x => x.Length > 0))
            {
                // Each entry masks every word that starts with it, ignoring case. Example: the
                // entry "mist" turns "Mistkerl und mist" into "*** und ***".
                t = Regex.Replace(t, "\\b" + Regex.Escape(wort) + "\\w*", "***", RegexOptions.IgnoreCase);
            }
            return t.Trim();
        }

        private static void Melden(string roh, bool final)
        {
            // Callbacks that fire after Stoppen has cleared soll are ignored.
            if (!soll) return;
            string text = Saeubern(roh, Einst().tts.gesperrt);
            if (text.Length == 0) return;

            int nummer;
            lock (sperre)
            {
                // Zwischenstaende hoechstens alle 100 ms weitergeben; finale Texte immer.
                if (!final && (DateTime.UtcNow - letzterZwischenstand).TotalMilliseconds < 100) return;
                // Final texts also reset this timestamp, so a hypothesis that arrives within 100
                // ms after a final is dropped too.
                letzterZwischenstand = DateTime.UtcNow;

                // Worked ids: with nr at 0, hypotheses go out as id 0, the final also goes out as
                // id 0 and nr becomes 1, so the next sentence's hypotheses use id 1.
                nummer = nr;
                if (final)
                {
                    nr++;
                    letzterText = text;
                }
            }

            // With no server the caption is dropped, although nr and letzterText have already been
            // updated.
            var svr = Zentrale.Server;
            if (svr != null) svr.Verteilen("untertitel", new Dictionary<string, object>
            {
                { "id", nummer }, { "text", text }, { "final", final },
                { "halten", Einst().liveUntertitel.haltenSek }
            });
        }

        // Oeffnet die Windows-Einstellung Datenschutz > Spracherkennung.
        public static void PrivatsphaereOeffnen()
        {
            // Started through the shell because the target is a settings URI, not a file; any
            // failure is ignored.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:privacy-speech") { UseShellExecute = true }); }
            catch (Exception) { }
        }
    }
}

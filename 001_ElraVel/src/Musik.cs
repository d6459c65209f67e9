/*
 * Polls the Windows system media transport controls every 1.5 seconds on a timer and turns the
 * current session into a record of play state, title, artist, album, position, duration, source
 * name and cover link. The record goes to Zentrale.Senden under the key "musik" only when
 * something meaningful changed. Musik keeps all shared state behind one lock, and MusikWinRt does
 * the blocking WinRT reads. Nothing runs until Setzen(true) is called; Setzen(false) stops
 * polling, clears the state and sends an empty record. Cover bytes are held apart from the record
 * and served through Cover, with a hash-versioned link.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;

namespace ElraVel
{
    // Erkennt, welcher Musik-Player auf dem Rechner gerade was spielt — über das
    // standardmäßige Windows-Medienverwaltungssystem (SMTC). Damit landen
    // Titelwechsel ohne jede Einrichtung im Overlay, egal ob der Titel in Spotify,
    // dem Browser, dem Media Player oder dem VLC-Player läuft.
    public static class Musik
    {
        /// <summary>
        /// Guards the timer, the current record, the cover fields and the busy flag, so readers
        /// such as Aktuell and Cover see consistent values.
        /// </summary>
        static readonly object sperre = new object();
        static Timer takt;
        /// <summary>
        /// Null before the first poll and after switching off, so Aktuell returns null in those
        /// phases.
        /// </summary>
        static Dictionary<string, object> stand;   // → Gesamtstand, Schlüssel "musik"
        /// <summary>
        /// The laeuft|titel|kuenstler|cover key of the last forwarded record; a poll forwards when
        /// its key differs from this one.
        /// </summary>
        static string signatur = "";
        static byte[] cover;
        static string coverTyp = "image/png";
        /// <summary>
        /// Short hash of the current cover bytes, used as the version in the cover link.
        /// </summary>
        static string coverId = "";
        /// <summary>
        /// Set while a poll runs, because a slow poll can outlast the 1.5 s tick (each WinRT wait
        /// may take up to 5 s); overlapping ticks just return.
        /// </summary>
        static bool laeuftAbfrage;

        public static string Status { get; private set; }   // für die Anzeige im Programm

        public static event Action Geaendert;

        public static void Setzen(bool aktiv)
        {
            lock (sperre)
            {
                if (aktiv && takt == null)
                {
                    // The first tick comes after 300 ms, then one every 1500 ms; the takt == null
                    // check makes a repeated Setzen(true) do nothing.
                    takt = new Timer(delegate { Abfragen(); }, null, 300, 1500);
                    Status = Sprache.T("sucht Wiedergabe …");
                }
                else if (!aktiv && takt != null)
                {
                    takt.Dispose();
                    takt = null;
                    stand = null;
                    // Clearing the key means the first poll after a restart always differs and is
                    // forwarded.
                    signatur = "";
                    cover = null;
                    Status = Sprache.T("aus");
                    // Sends an empty record so consumers clear their display.
                    Verteilen(Leer());
                }
            }
            // Raised outside the lock and on every call, even when the state did not change.
            Melden();
        }

        static void Melden()
        {
            // Copies the delegate first, so an unsubscribe between check and call cannot leave it
            // null; handler exceptions are swallowed so they cannot break the timer callback.
            Action a = Geaendert;
            if (a != null)
                try { a(); } catch { }
        }

        // Der aktuelle Stand, für den Vorschau-Webserver (Gesamtstand, "musik").
        public static Dictionary<string, object> Aktuell { get { lock (sperre) return stand; } }

        // Das Album-Cover der aktuellen Wiedergabe (leer = keines), direkt vom ausgebenden Player.
        public static byte[] Cover(out string typ)
        {
            lock (sperre)
            {
                // Type and bytes are read under the same lock that Abfragen uses when replacing
                // them, so they belong to the same cover.
                typ = coverTyp;
                return cover;
            }
        }

        static Dictionary<string, object> Leer()
        {
            // A new dictionary on every call, so a record that has already been sent is never
            // changed by a later poll.
            return new Dictionary<string, object>
            {
                { "laeuft", false }, { "titel", "" }, { "kuenstler", "" }, { "album", "" },
                { "cover", null }, { "position", 0 }, { "dauer", 0 }, { "quelle", "" }
            };
        }

        // Fragt, was gerade wiedergegeben wird, und leitet eine Veränderung weiter.
        // Läuft alle 1,5 Sekunden; zwei Abfragen laufen nie gleichzeitig.
        static void Abfragen()
        {
            // Test and set under the lock, so two ticks cannot both pass.
            lock (sperre) { if (laeuftAbfrage) return; laeuftAbfrage = true; }
            try
            {
                MusikWinRt.Info info;
                try { info = MusikWinRt.Lesen(); }
                catch (Exception ex)
                {
                    // Ohne diese WinRT-Bestandteile (Windows 10 älter als Version 1809)
                    // gibt es dieses Modul nicht — dann dauerhaft abschalten statt im
                    // Hintergrund mit 1,5 Sekunden Takt weiter zu werfen.
                    if (ex is TypeLoadException || ex is System.IO.FileNotFoundException)
                    {
                        Status = Sprache.T("auf diesem Windows nicht verfügbar");
                        Melden();
                        // Disposes the timer from inside its own callback, so no further ticks
                        // start; the finally block below still clears the busy flag.
                        Setzen(false);
                        return;
                    }
                    // Any other failure, including a timeout from Warten, counts as "no session"
                    // for this poll only.
                    info = null;
                }
                Dictionary<string, object> d = Leer();
                string neu;
                // Covers no session, paused playback, an empty title and a URL-like title; the
                // status text only tells info == null apart from the other cases.
                if (info == null || !info.Spielt || string.IsNullOrWhiteSpace(info.Titel) || Unbrauchbar(info.Titel))
                    neu = info == null ? Sprache.T("keine Wiedergabe gefunden") : Sprache.T("pausiert");
                else
                {
                    d["laeuft"] = true;
                    // Each text field passes through Ereignis.Saeubern with the argument 120.
                    d["titel"] = Ereignis.Saeubern(info.Titel, 120);
                    d["kuenstler"] = Ereignis.Saeubern(info.Kuenstler ?? "", 120);
                    d["album"] = Ereignis.Saeubern(info.Album ?? "", 120);
                    // One decimal, e.g. 83.46 becomes 83.5.
                    d["position"] = Math.Round(info.Position, 1);
                    d["dauer"] = Math.Round(info.Dauer, 1);
                    d["quelle"] = Quelle(info.App);
                    // Das Album-Cover geht als eigene Datei an die Seite; der Gesamtstand
                    // trägt nur den Abruf. Bei jeder Abfrage eine große Bilddatei über den
                    // Socket zu schicken wäre Verschwendung.
                    lock (sperre)
                    {
                        if (info.Cover != null && info.Cover.Length > 0)
                        {
                            // The same image in consecutive polls gives the same id, so the stored
                            // bytes stay untouched and the link stays stable for caching.
                            string id = Pruefsumme(info.Cover);
                            if (id != coverId)
                            {
                                cover = info.Cover;
                                coverTyp = info.CoverTyp ?? "image/png";
                                coverId = id;
                            }
                            d["cover"] = "/musik/cover?v=" + coverId;
                        }
                        else
                        {
                            // Without a thumbnail the stored cover is dropped, so Cover returns
                            // null.
                            cover = null;
                            coverId = "";
                        }
                    }
                    neu = Sprache.T("läuft: {0} – {1}", d["kuenstler"], d["titel"]);
                }

                // Weitergeleitet wird nur, wenn sich Titel, Künstler, Cover oder der
                // Wiedergabezustand ändern oder die Position um mehr als drei Sekunden
                // vom erwarteten Fortschritt abweicht.
                string neueSignatur = d["laeuft"] + "|" + d["titel"] + "|" + d["kuenstler"] + "|" + d["cover"];
                double position = Convert.ToDouble(d["position"]), letzte;
                bool sprung;
                lock (sperre)
                {
                    letzte = stand != null ? Convert.ToDouble(stand["position"]) : -1;
                    // Expects the position to advance by one tick (1.5 s). With letzte 40.0, a new
                    // 41.5 gives 0, so no jump; a new 90 gives 48.5 > 3, a seek. A paused player
                    // has 0 in both records: |0 − 1.5| = 1.5, so no jump.
                    sprung = stand != null && Math.Abs(position - (letzte + 1.5)) > 3;
                }
                if (neueSignatur != signatur || sprung)
                {
                    signatur = neueSignatur;
                    // The record is stored in both branches, so the next jump check starts from
                    // this poll's position.
                    lock (sperre) stand = d;
                    Verteilen(d);
                }
                else
                    lock (sperre) stand = d;

                // Melden fires only when the status text actually changes.
                if (neu != Status) { Status = neu; Melden(); }
            }
            finally { lock (sperre) laeuftAbfrage = false; }
        }

        static void Verteilen(Dictionary<string, object> d)
        {
            Zentrale.Senden("musik", d);
        }

        // Player-Felder, die kein Titelname sind (Adressen, Abfrageketten).
        static bool Unbrauchbar(string t)
        {
            // "a?b=c" counts as unusable (query-like, no space), while "Wer?=Ja Nein" does not,
            // because it contains a space.
            return t.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                   || (t.Contains("?") && t.Contains("=") && !t.Contains(" "));
        }

        // Macht aus der Player-Kennung einen verständlichen Namen.
        static string Quelle(string app)
        {
            // Checks run in order and the first match wins; a null or unknown id yields "".
            string a = (app ?? "").ToLowerInvariant();
            if (a.Contains("spotify")) return "Spotify";
            if (a.Contains("chrome")) return "Chrome";
            if (a.Contains("msedge")) return "Edge";
            if (a.Contains("firefox")) return "Firefox";
            if (a.Contains("opera")) return "Opera";
            if (a.Contains("zunemusic") || a.Contains("music.ui")) return "Media Player";
            if (a.Contains("applemusic") || a.Contains("itunes")) return "Apple Music";
            if (a.Contains("vlc")) return "VLC";
            if (a.Contains("foobar")) return "foobar2000";
            if (a.Contains("deezer")) return "Deezer";
            if (a.Contains("tidal")) return "TIDAL";
            if (a.Contains("amazon")) return "Amazon Music";
            return "";
        }

        static string Pruefsumme(byte[] b)
        {
            using (SHA256 s = SHA256.Create())
            {
                byte[] h = s.ComputeHash(b);
                // The first 8 bytes of the SHA-256 hash, as 16 lowercase hex characters.
                return BitConverter.ToString(h, 0, 8).Replace("-", "").ToLowerInvariant();
            }
        }
    }

    internal static class MusikWinRt
    {
        /// <summary>
        /// Requested on the first read and reused for every later one.
        /// </summary>
        private static Windows.Media.Control.GlobalSystemMediaTransportControlsSessionManager verwalter;

        // Wartet synchron auf einen WinRT-Vorgang, höchstens fünf Sekunden.
        private static T Warten<T>(Windows.Foundation.IAsyncOperation<T> op)
        {
            DateTime ende = DateTime.UtcNow.AddSeconds(5);
            // Polls the operation status every 10 ms on the calling thread, which blocks the timer
            // thread while it waits.
            while (((Windows.Foundation.IAsyncInfo)op).Status == Windows.Foundation.AsyncStatus.Started)
            {
                // Cancels the operation before throwing, so the timeout reaches Abfragen as an
                // ordinary failure.
                if (DateTime.UtcNow > ende) { ((Windows.Foundation.IAsyncInfo)op).Cancel(); throw new TimeoutException(); }
                Thread.Sleep(10);
            }
            // An operation that ended as Error or Canceled throws, with its status in the message.
            if (((Windows.Foundation.IAsyncInfo)op).Status != Windows.Foundation.AsyncStatus.Completed)
                throw new InvalidOperationException("WinRT " + ((Windows.Foundation.IAsyncInfo)op).Status);
            return op.GetResults();
        }

        public class Info
        {
            public bool Spielt;
            public string Titel, Kuenstler, Album, App, CoverTyp;
            public double Position, Dauer;
            public byte[] Cover;
        }

        // Liest die aktuelle Wiedergabe. Die erste Abfrage legt die Sitzungsverwaltung an.
        public static Info Lesen()
        {
            if (verwalter == null)
                verwalter = Warten(Windows.Media.Control.GlobalSystemMediaTransportControlsSessionManager.RequestAsync());
            Windows.Media.Control.GlobalSystemMediaTransportControlsSession s = verwalter.GetCurrentSession();
            // No current session gives null, which Abfragen reports as no playback found.
            if (s == null) return null;
            Windows.Media.Control.GlobalSystemMediaTransportControlsSessionPlaybackInfo pi = s.GetPlaybackInfo();
            Info r = new Info { App = s.SourceAppUserModelId, Spielt = pi != null && pi.PlaybackStatus == Windows.Media.Control.GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing };
            // A session that is not playing returns only App and Spielt, so no media properties
            // are fetched.
            if (!r.Spielt) return r;

            Windows.Media.Control.GlobalSystemMediaTransportControlsSessionMediaProperties mp = Warten(s.TryGetMediaPropertiesAsync());
            r.Titel = mp.Title;
            // Falls back to the album artist when the artist is empty.
            r.Kuenstler = string.IsNullOrEmpty(mp.Artist) ? mp.AlbumArtist : mp.Artist;
            r.Album = mp.AlbumTitle;

            Windows.Media.Control.GlobalSystemMediaTransportControlsSessionTimelineProperties tl = s.GetTimelineProperties();
            if (tl != null)
            {
                double pos = tl.Position.TotalSeconds;
                // Position is valid as of LastUpdatedTime, so the elapsed time is added only when
                // that stamp looks set; e.g. 30 s, updated 4 s ago, gives 34 s.
                if (tl.LastUpdatedTime.Year > 2000)
                    pos += Math.Max(0, (DateTimeOffset.Now - tl.LastUpdatedTime).TotalSeconds);
                r.Dauer = Math.Max(0, (tl.EndTime - tl.StartTime).TotalSeconds);
                // Clamped to the duration when one is known; a duration of 0 leaves the position
                // unclamped.
                r.Position = r.Dauer > 0 ? Math.Min(pos, r.Dauer) : pos;
            }

            // Das Album-Cover, höchstens 3 MB groß.
            if (mp.Thumbnail != null)
            {
                try
                {
                    Windows.Storage.Streams.IRandomAccessStreamWithContentType verbund = Warten(mp.Thumbnail.OpenReadAsync());
                    ulong groesse = verbund.Size;
                    // 3 × 1024 × 1024 = 3,145,728 bytes; an unknown (0) or larger size means no
                    // cover.
                    if (groesse > 0 && groesse <= 3 * 1024 * 1024)
                    {
                        Windows.Storage.Streams.DataReader er = new Windows.Storage.Streams.DataReader(verbund);
                        uint gelesen = Warten(er.LoadAsync((uint)groesse));
                        // The buffer is sized by the bytes actually loaded, not by the reported
                        // stream size.
                        byte[] puffer = new byte[gelesen];
                        er.ReadBytes(puffer);
                        r.Cover = puffer;
                        r.CoverTyp = string.IsNullOrEmpty(verbund.ContentType) ? "image/png" : verbund.ContentType;
                    }
                    ((IDisposable)verbund).Dispose();
                }
                catch { }                    // kein Cover ist kein Fehler
            }
            return r;
        }
    }
}

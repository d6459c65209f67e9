/*
 * Tracks a one-time seven-day trial whose start time and latest observed clock time are stored as
 * one signed record, both in a file in the license folder and in a per-user registry value. Laden
 * reads both copies, keeps the earliest valid start and the latest observation, and flags
 * tampering when a present copy fails to verify. Starten records a start only when nothing is
 * stored. One lock guards all state, and a one-minute timer re-checks the clock, rewrites the
 * record and raises Beendet once when the trial stops being active.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ElraVel
{
    /// <summary>
    /// Einmalige Pro-Testphase (7 Tage). Der Start wird in probe.dat im
    /// Lizenzordner geschrieben und in HKCU gespiegelt. Beide Spuren tragen
    /// eine an den Rechner gebundene Prüfsumme; es gilt der älteste Startzeitpunkt.
    /// </summary>
    public static class ProbePhase
    {
        /// <summary>
        /// Trial length in days, added to the start in every expiry calculation.
        /// </summary>
        public const int Tage = 7;
        /// <summary>
        /// Subkey under the current user's hive; it is settable, so it must be set before Laden or
        /// Starten to take effect.
        /// </summary>
        public static string RegPfad = @"Software\GlowCast";

        /// <summary>
        /// HMAC key for Pruefsumme; changing it makes every stored record fail verification, which
        /// Laden treats as tampering.
        /// </summary>
        static readonly byte[] Salz = Encoding.UTF8.GetBytes("PROBE_SALT_PLACEHOLDER");
        static readonly object sperre = new object();

        /// <summary>
        /// When true, Laden reads nothing, Schreiben writes nothing and no timer starts; the
        /// preview mode sets it.
        /// </summary>
        public static bool Aus;
        public static event Action Beendet;
        /// <summary>
        /// Null when no valid record exists; otherwise the earliest start found in either copy.
        /// </summary>
        static DateTime? start;
        /// <summary>
        /// Latest UTC time seen on the clock; it is stored with the start so that a clock moved
        /// backwards is noticed across restarts.
        /// </summary>
        static DateTime zuletzt;
        /// <summary>
        /// Once set, the trial counts as expired and Starten refuses; only the next Laden clears
        /// it, and only if both copies then verify.
        /// </summary>
        static bool manipuliert;
        /// <summary>
        /// Active state at the previous check, so that the timer reports the active-to-inactive
        /// transition only once.
        /// </summary>
        static bool warAktiv;
        static System.Threading.Timer uhr;
        public static Func<DateTime> Jetzt = () => DateTime.UtcNow;

        static string Datei => Path.Combine(Lizenz.Ordner, "probe.dat");

        /// <summary>Noch unbenutzt und ohne hinterlegten Startzeitpunkt.</summary>
        public static bool Moeglich { get { lock (sperre) return start == null && !manipuliert; } }

        /// <summary>Läuft die Probe gerade und noch nicht abgelaufen.</summary>
        public static bool Aktiv { get { lock (sperre) return AktivOhneSperre(); } }

        /// <summary>
        /// Caller must hold the lock. The window runs from five minutes before the start to start
        /// plus seven days, e.g. a start on Monday at 10:00 is active until the next Monday at
        /// 10:00, but not at 09:54 on that first Monday.
        /// </summary>
        static bool AktivOhneSperre()
        {
            if (start == null || manipuliert) return false;
            return Jetzt() < start.Value.AddDays(Tage) && Jetzt() >= start.Value.AddMinutes(-5);
        }

        /// <summary>
        /// True both after the seven days and whenever tampering is flagged, even with no start
        /// recorded.
        /// </summary>
        public static bool Abgelaufen { get { lock (sperre) return (start != null || manipuliert) && !AktivOhneSperre(); } }
        public static DateTime Ende { get { lock (sperre) return start == null ? DateTime.MinValue : start.Value.AddDays(Tage); } }
        /// <summary>
        /// Rounds the remaining time up, e.g. 6 days 1 hour left gives 7.
        /// </summary>
        public static int RestTage
        { get { lock (sperre) return AktivOhneSperre() ? Math.Max(1, (int)Math.Ceiling((start.Value.AddDays(Tage) - Jetzt()).TotalDays)) : 0; } }

        /// <summary>
        /// Uses MachineGuid from the 64-bit machine hive, falling back to the computer name when it
        /// is missing, empty or unreadable; records copied to another machine therefore fail
        /// verification.
        /// </summary>
        static string Kennung()
        {
            try
            {
                using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                          .OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                {
                    var g = k == null ? null : k.GetValue("MachineGuid") as string;
                    if (!string.IsNullOrEmpty(g)) return g;
                }
            }
            catch (Exception) { /* ohne Kennung fällt auf den Rechnernamen zurück */ }
            return Environment.MachineName;
        }

        /// <summary>
        /// HMAC-SHA256 over "id|start|last"; the 44-character Base64 of the hash is cut to its
        /// first 22 characters.
        /// </summary>
        static string Pruefsumme(long s, long z)
        {
            using (var h = new HMACSHA256(Salz))
                return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(Kennung() + "|" + s + "|" + z))).Substring(0, 22);
        }

        /// <summary>
        /// Record format: "1|startTicks|lastTicks|checksum".
        /// </summary>
        static string Text(DateTime s, DateTime z) => "1|" + s.Ticks + "|" + z.Ticks + "|" + Pruefsumme(s.Ticks, z.Ticks);

        /// <summary>
        /// Returns false, with both outputs at MinValue, for empty text, a wrong field count, a
        /// version other than "1", unparsable or out-of-range ticks, or a checksum mismatch.
        /// </summary>
        static bool Lesen(string text, out DateTime s, out DateTime z)
        {
            s = z = DateTime.MinValue;
            if (string.IsNullOrEmpty(text)) return false;
            var teile = text.Trim().Split('|');
            if (teile.Length != 4 || teile[0] != "1") return false;
            long st, zt;
            if (!long.TryParse(teile[1], out st) || !long.TryParse(teile[2], out zt)) return false;
            // Keeps the DateTime constructors below from throwing on forged tick values.
            if (st <= 0 || zt <= 0 || st > DateTime.MaxValue.Ticks || zt > DateTime.MaxValue.Ticks) return false;
            if (teile[3] != Pruefsumme(st, zt)) return false;
            s = new DateTime(st, DateTimeKind.Utc);
            z = new DateTime(zt, DateTimeKind.Utc);
            return true;
        }

        /// <summary>
        /// Null when the key or value is missing or access fails; Laden treats null as no copy
        /// rather than as tampering.
        /// </summary>
        static string RegLesen()
        {
            try { using (var k = Registry.CurrentUser.OpenSubKey(RegPfad)) return k == null ? null : k.GetValue("Probe") as string; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Caller must hold the lock. Each target is written independently, so a failure in one is
        /// logged and the other is still updated.
        /// </summary>
        static void Schreiben()
        {
            if (Aus || start == null) return;
            string text = Text(start.Value, zuletzt);
            try { Directory.CreateDirectory(Lizenz.Ordner); File.WriteAllText(Datei, text, new UTF8Encoding(false)); }
            catch (Exception ex) { Protokoll.Schreibe("Pro-Test speichern (Datei) fehlgeschlagen: " + ex.Message); }
            try { using (var k = Registry.CurrentUser.CreateSubKey(RegPfad)) k.SetValue("Probe", text); }
            catch (Exception ex) { Protokoll.Schreibe("Pro-Test speichern (Registry) fehlgeschlagen: " + ex.Message); }
        }

        /// <summary>Liest beide Spuren und nimmt jeweils den ÄLTEREN Startzeitpunkt.</summary>
        public static void Laden()
        {
            lock (sperre)
            {
                start = null; manipuliert = false;
                if (Aus) return;
                string datei = null;
                try { if (File.Exists(Datei)) datei = File.ReadAllText(Datei, Encoding.UTF8); } catch (Exception) { }
                string reg = RegLesen();
                foreach (string t in new[] { datei, reg })
                {
                    if (t == null) continue;
                    DateTime s, z;
                    if (!Lesen(t, out s, out z)) { manipuliert = true; continue; }
                    // The earliest start wins, so editing or deleting one copy cannot move the
                    // start later: a file start on day 1 and a registry start on day 3 give day 1.
                    if (start == null || s < start.Value) start = s;
                    if (z > zuletzt) zuletzt = z;
                }
                // Runs before warAktiv is set, so a trial already expired at load is not reported
                // as ending by the timer.
                Pruefen();
                warAktiv = AktivOhneSperre();
            }
            Uhr();
        }

        static void Pruefen()
        {
            if (start == null) return;
            DateTime jetzt = Jetzt();
            // Uhr liegt deutlich hinter der letzten Beobachtung: jemand drückt sie zurück
            if (jetzt < zuletzt.AddHours(-2)) { manipuliert = true; return; }
            // With a last observation at 12:00, a clock showing 10:30 flags tampering, while 11:00
            // is tolerated and updates nothing.
            if (jetzt > zuletzt) { zuletzt = jetzt; Schreiben(); }
        }

        public static bool Starten()
        {
            lock (sperre)
            {
                if (start != null || manipuliert) return false;
                // Start and last observation begin equal, so the first Pruefen only moves the
                // observation forward.
                start = zuletzt = Jetzt();
                Schreiben();
                warAktiv = true;
                Protokoll.Schreibe("Pro-Test gestartet, bis " + start.Value.AddDays(Tage).ToLocalTime().ToString("g"));
            }
            Uhr();
            Lizenz.Melden();
            return true;
        }

        // Minütliche Prüfung: ohne sie bemerkt ein lange offenes Programm nichts
        // vom Ablauf.
        static void Uhr()
        {
            // At most one timer is created per process, and none while Aus is set.
            if (Aus || uhr != null) return;
            uhr = new System.Threading.Timer(zustand =>
            {
                bool ende, aktiv;
                lock (sperre) { Pruefen(); aktiv = AktivOhneSperre(); ende = warAktiv && !aktiv; warAktiv = aktiv; }
                // The event is raised after the lock is released, through a local copy of the
                // handler so an unsubscribe in between cannot null it.
                if (ende) { Protokoll.Schreibe("Pro-Test beendet"); Lizenz.Melden(); var hdl = Beendet; if (hdl != null) hdl(); }
            }, null, 60000, 60000);
        }
    }
}

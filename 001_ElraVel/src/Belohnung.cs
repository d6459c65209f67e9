/*
 * Checks and stores redemption codes that unlock extra overlay designs. Roh normalizes input to 15
 * alphabet characters. DesignVon takes the design index from the first character, recomputes
 * HMAC-SHA256 over a fixed prefix plus the first five characters, and compares ten check
 * characters derived from it. Einloesen records the normalized code per design in a lock-guarded
 * dictionary and can rewrite the file of all codes. Laden clears that dictionary and re-checks
 * every stored line, so a saved code unlocks only while it still passes DesignVon.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace ElraVel
{
    // Belohnungsdesigns: zusätzliche Overlay-Stile, die mit einem Code freigeschaltet
    // werden. Eingelöste Codes werden auf diesem PC gespeichert und beim Laden
    // erneut geprüft.
    //
    // Aufbau des Codes (15 Zeichen aus dem Alphabet, Bindestriche und Leerzeichen
    // werden ignoriert):
    //
    //   Zeichen 0      kennzeichnet das Design (Index im Alphabet)
    //   Zeichen 0–4    werden mit HMAC-SHA256 signiert
    //   Zeichen 5–14   Prüfzeichen aus dem HMAC
    public static class Belohnung
    {
        public static readonly string[] Designs = new[]
        {
            "signalfeuer", "sternbild", "phoenix", "magma", "polarlicht", "kathedrale", "prisma", "kintsugi"
        };

        public static readonly string[] Namen = new[]
        {
            "Pharos", "Asterion", "Phenyx", "Magmor", "Aurra", "Navis", "Refrakt", "Kintra"
        };

        public static readonly int[] Stufen = new[] { 1, 2, 3, 4, 5, 6, 7, 8 };

        private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        private static readonly byte[] Geheimnis = Convert.FromBase64String("PLACEHOLDERRewardHmacKeyBase6400");

        // eingelöste Codes, nach Design
        private static readonly object sperre = new object();
        /// <summary>
        /// Maps design name to normalized code, so a second code for the same design replaces the
        /// first and the file holds at most one line per design.
        /// </summary>
        private static readonly Dictionary<string, string> frei = new Dictionary<string, string>();
        private static string Datei { get { return System.IO.Path.Combine(Lizenz.Ordner, "belohnungen.txt"); } }

        public static bool Ist(string v) { return Array.IndexOf(Designs, v) >= 0; }
        /// <summary>
        /// A null name is looked up as "".
        /// </summary>
        public static bool Frei(string v) { lock (sperre) return frei.ContainsKey(v ?? ""); }

        private static string Roh(string eingabe)
        {
            if (eingabe == null) return null;
            var sb = new StringBuilder(15);
            foreach (char c0 in eingabe.ToUpperInvariant())
            {
                // Example: "abcde-fghjk mnpqr" is uppercased, loses its hyphen and space and
                // becomes "ABCDEFGHJKMNPQR"; any character outside the alphabet, or a length other
                // than 15, yields null.
                char c = c0 == 'O' ? '0' : (c0 == 'I' || c0 == 'L' ? '1' : c0);
                if (c == '-' || char.IsWhiteSpace(c)) continue;
                if (Alphabet.IndexOf(c) < 0) return null;
                sb.Append(c);
            }
            return sb.Length == 15 ? sb.ToString() : null;
        }

        public static string DesignVon(string eingabe)
        {
            string roh = Roh(eingabe);
            if (roh == null) return null;
            // The index ranges over 0–31, but only 0–7 map to one of the eight designs: '7' gives
            // "kintsugi", while '8' or any letter is rejected.
            int kenner = Alphabet.IndexOf(roh[0]);
            if (kenner >= Designs.Length) return null;
            byte[] h;
            using (var hmac = new HMACSHA256(Geheimnis))
                h = hmac.ComputeHash(Encoding.UTF8.GetBytes("GlowCast-Belohnung" + roh.Substring(0, 5)));
            int unterschied = 0;
            // Each of the first ten hash bytes, taken modulo 32, picks the expected check
            // character; mismatches are OR-ed so all ten positions are compared, and only a result
            // of 0 is accepted.
            for (int i = 0; i < 10; i++) unterschied |= Alphabet[h[i] % 32] ^ roh[5 + i];
            return unterschied == 0 ? Designs[kenner] : null;
        }

        // true, wenn der Code gültig war und das Design freigeschaltet wurde.
        public static bool Einloesen(string eingabe, bool speichern)
        {
            string design = DesignVon(eingabe);
            if (design == null) return false;
            // DesignVon does not return the normalized form, so it is rebuilt here for storage.
            string roh = Roh(eingabe);
            lock (sperre)
            {
                // The in-memory unlock stays even if saving below fails; the failure is only
                // logged.
                frei[design] = roh;
                if (speichern)
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(Lizenz.Ordner);
                        // The whole file is rewritten with every current code, as UTF-8 without a
                        // byte-order mark.
                        System.IO.File.WriteAllLines(Datei, System.Linq.Enumerable.ToArray(frei.Values), new UTF8Encoding(false));
                    }
                    catch (Exception e) { Protokoll.Schreibe("Belohnung speichern fehlgeschlagen: " + e.Message); }
                }
            }
            return true;
        }

        public static void Laden()
        {
            lock (sperre)
            {
                // Clearing first ensures codes removed from the file no longer count; with no file
                // the method returns with an empty set.
                frei.Clear();
                try
                {
                    if (!System.IO.File.Exists(Datei)) return;
                    foreach (var zeile in System.IO.File.ReadAllLines(Datei, Encoding.UTF8))
                    {
                        // Lines that fail the check, including blank ones, are skipped without a
                        // message.
                        string d = DesignVon(zeile);
                        if (d != null) frei[d] = Roh(zeile);
                    }
                }
                catch (Exception e) { Protokoll.Schreibe("Belohnungen lesen fehlgeschlagen: " + e.Message); }
            }
        }
    }
}

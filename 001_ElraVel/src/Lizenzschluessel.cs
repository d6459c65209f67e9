using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ElraVel
{
    // GlowCast-Lizenzschlüssel: 20 Zeichen Crockford-Base32 (ohne I, L, O, U) im Format XXXXX-XXXXX-XXXXX-XXXXX.
    //
    // Aufbau der 100 Bit: 2 Bit Format-Version und 20 Bit Seriennummer, verdeckt mit einer Maske aus den übrigen Bits,
    // danach drei 26-Bit-Prüfsummen, jede ein HMAC-SHA256 mit einem eigenen Geheimnis. Geprüft wird mit den vorhandenen
    // Geheimnissen: die Abweichungen aller Stufen werden bitweise mit Oder verknüpft und müssen zusammen Null ergeben.
    public static class Lizenzschluessel
    {
        /// <summary>
        /// Only keys whose two version bits decode to this value are accepted; a new key layout
        /// needs a new value here.
        /// </summary>
        public const int Version = 1;
        /// <summary>
        /// The serial fills the low 20 of the 22 header bits; the version sits in the top two.
        /// </summary>
        public const long MaxSerie = 0xFFFFF;          // 1.048.575, 20 Bit
        /// <summary>
        /// Three checksums of 26 bits after the 22 header bits give 22 + 78 = 100 bits, which is 20
        /// characters of 5 bits each.
        /// </summary>
        const int BitsJePruefsumme = 26;

        private static readonly byte[][] Geprueft = {
            Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA="),
        };

        /// <summary>
        /// The index of a character in this string is its 5-bit value, so changing the order
        /// changes every key.
        /// </summary>
        const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";    // Crockford: I, L, O, U fehlen

        // Entfernt Trennzeichen und Leerräume und fasst Gross-/Kleinschreibung zusammen. I und L werden als 1 gelesen, O
        // als 0 - so überlebt ein abgetippter Schlüssel die häufigsten Lesefehler. Null, falscher Umfang oder ein Zeichen
        // außerhalb des Zeichensatzes ergeben null.
        public static string Roh(string eingabe)
        {
            if (eingabe == null) return null;
            var b = new StringBuilder(20);
            foreach (char c0 in eingabe.ToUpperInvariant())
            {
                // This mapping runs before the alphabet check; otherwise I, L and O would be
                // rejected because they are not in the alphabet.
                char c = c0 == 'O' ? '0' : (c0 == 'I' || c0 == 'L') ? '1' : c0;
                if (c == '-' || Char.IsWhiteSpace(c)) continue;
                if (Alphabet.IndexOf(c) < 0) return null;
                b.Append(c);
            }
            // The length is counted after separators are removed, so any grouping or spacing of
            // the 20 characters is accepted.
            return b.Length == 20 ? b.ToString() : null;
        }

        // Lesbare Form XXXXX-XXXXX-XXXXX-XXXXX, null bei ungültiger Eingabe.
        public static string Formatiert(string eingabe)
        {
            var r = Roh(eingabe);
            return r == null ? null : r.Substring(0, 5) + "-" + r.Substring(5, 5) + "-" + r.Substring(10, 5) + "-" + r.Substring(15, 5);
        }

        // Prüfung mit dem eingebauten Geheimnis. Ergibt die Seriennummer, sonst -1. Unbekannte Format-Version gilt als
        // ungültig.
        public static long Pruefen(string eingabe) { return Pruefen(eingabe, Geprueft); }

        public static long Pruefen(string eingabe, byte[][] geheimnisse)
        {
            var roh = Roh(eingabe);
            // One to three secrets are checked. With fewer than three, the remaining checksum
            // fields are not compared but still feed the mask.
            if (roh == null || geheimnisse == null || geheimnisse.Length == 0 || geheimnisse.Length > 3) return -1;
            var bits = Bits(roh);
            // The mask is derived from bits 22 to 99, so the header can only be unmasked with the
            // checksums read unchanged from the key.
            ulong kopf = Lesen(bits, 0, 22) ^ Maske(bits);
            int version = (int)(kopf >> 20);
            long serie = (long)(kopf & (ulong)MaxSerie);
            if (version != Version) return -1;

            // The differences are combined with OR, so a single stage that does not match makes
            // the result non-zero and the key is rejected.
            ulong konsens = 0;
            for (int stufe = 0; stufe < geheimnisse.Length; stufe++)
                konsens |= Lesen(bits, 22 + stufe * BitsJePruefsumme, BitsJePruefsumme) ^ Pruefsumme(geheimnisse[stufe], stufe, version, serie);
            return konsens == 0 ? serie : -1;
        }

        // Erzeugt einen Schlüssel aus Seriennummer und drei Geheimnissen.
        public static string Erzeugen(long serie, byte[] a, byte[] b, byte[] c)
        {
            if (serie < 0 || serie > MaxSerie) throw new ArgumentOutOfRangeException("serie");
            if (a == null || b == null || c == null || a.Length < 32 || b.Length < 32 || c.Length < 32) throw new ArgumentException("Drei Geheimnisse mit je mindestens 32 Byte nötig");
            var bits = new byte[13];
            var fertig = new[] { a, b, c };
            // The checksums must be written before the header, because the mask is computed from
            // the checksum bits.
            for (int stufe = 0; stufe < 3; stufe++)
                Schreiben(bits, 22 + stufe * BitsJePruefsumme, BitsJePruefsumme, Pruefsumme(fertig[stufe], stufe, Version, serie));
            Schreiben(bits, 0, 22, (((ulong)Version) << 20 | (ulong)serie) ^ Maske(bits));
            var z = new char[20];
            // The 100 bits are read back in 5-bit groups; each group, from 0 to 31, is an index
            // into the alphabet.
            for (int i = 0; i < 20; i++) z[i] = Alphabet[(int)Lesen(bits, i * 5, 5)];
            return Formatiert(new String(z));
        }

        // Kopie des ersten Geheimnisses als Rohbytes.
        public static byte[] GeheimnisA() { return (byte[])Geprueft[0].Clone(); }

        // Frisches, zufälliges 32-Byte-Geheimnis.
        public static byte[] NeuesGeheimnis()
        {
            // Each call returns a new array of 32 random bytes, the minimum length that key
            // generation accepts for each secret.
            var g = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(g);
            return g;
        }

        static ulong Pruefsumme(byte[] geheimnis, int stufe, int version, long serie)
        {
            // The HMAC input is the fixed label, then one byte each for version and stage, then
            // the serial as 8 bytes, most significant byte first. Including the stage makes the
            // three checksums differ even when the same secret is used.
            var kennung = Encoding.ASCII.GetBytes("GlowCast-Lizenz");
            var eingabe = new byte[kennung.Length + 2 + 8];
            Buffer.BlockCopy(kennung, 0, eingabe, 0, kennung.Length);
            eingabe[kennung.Length] = (byte)version;
            eingabe[kennung.Length + 1] = (byte)stufe;
            for (int i = 0; i < 8; i++) eingabe[kennung.Length + 2 + i] = (byte)(serie >> (56 - 8 * i));
            byte[] hmac;
            using (var h = new HMACSHA256(geheimnis)) hmac = h.ComputeHash(eingabe);
            ulong v = 0;
            for (int i = 0; i < 8; i++) v = v << 8 | hmac[i];
            // Keeps the top 26 of the first 64 HMAC bits. For example, a first word of 0xFFFF...
            // gives 0x3FFFFFF.
            return v >> (64 - BitsJePruefsumme);
        }

        // Die Bits 22 bis 99 ergeben über SHA-256 die 22-Bit-Maske für Version und Seriennummer.
        static ulong Maske(byte[] bits)
        {
            var eingabe = new byte[13];
            // The 78 checksum bits are packed MSB-first into 10 bytes; the other bytes of the
            // 13-byte buffer stay zero.
            for (int i = 0; i < 78; i++) if (Lesen(bits, 22 + i, 1) == 1) eingabe[i >> 3] |= (byte)(0x80 >> (i & 7));
            byte[] h;
            using (var sha = SHA256.Create()) h = sha.ComputeHash(eingabe);
            // The top 24 hash bits are shifted right by 2, leaving a 22-bit mask that matches the
            // header width.
            return ((ulong)h[0] << 16 | (ulong)h[1] << 8 | h[2]) >> (32 - (BitsJePruefsumme + 4));
        }

        /// <summary>
        /// The buffer has 104 bits; only the first 100 are used, and the last 4 are always zero.
        /// </summary>
        static byte[] Bits(string roh)
        {
            var r = new byte[13];
            for (int i = 0; i < 20; i++) Schreiben(r, i * 5, 5, (ulong)Alphabet.IndexOf(roh[i]));
            return r;
        }

        /// <summary>
        /// Bit 0 is the most significant bit of byte 0. The value is read MSB-first, and up to 64
        /// bits fit in the result.
        /// </summary>
        static ulong Lesen(byte[] bits, int start, int anzahl)
        {
            ulong v = 0;
            for (int i = start; i < start + anzahl; i++) v = v << 1 | (ulong)(bits[i >> 3] >> (7 - (i & 7)) & 1);
            return v;
        }

        /// <summary>
        /// Writes the lowest bits of the value MSB-first. Both set and cleared bits are written, so
        /// existing content is overwritten.
        /// </summary>
        static void Schreiben(byte[] bits, int start, int anzahl, ulong wert)
        {
            for (int i = 0; i < anzahl; i++)
            {
                int p = start + i;
                bool gesetzt = ((wert >> (anzahl - 1 - i)) & 1) == 1;
                if (gesetzt) bits[p >> 3] |= (byte)(0x80 >> (p & 7));
                else bits[p >> 3] &= (byte)~(0x80 >> (p & 7));
            }
        }
    }
}

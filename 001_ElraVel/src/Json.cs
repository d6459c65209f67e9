/*
 * Wraps two shared JavaScriptSerializer instances for reading and writing JSON, and adds helpers
 * for hex colors, timestamps and loosely typed values. Deserialized objects come back as nested
 * Dictionary<string, object> trees. Hole, Str and Zahl read single values out of such trees by a
 * dotted path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ElraVel
{
    public static class Json
    {
        /// <summary>
        /// Regular calls accept up to 4 MiB of JSON. The separate "gross" instance allows 64 MiB
        /// and has its own lock.
        /// </summary>
        private static readonly JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
        private static readonly JavaScriptSerializer gross = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };

        /// <summary>Nimmt `#RRGGBB` oder `#RGB` (auch ohne `#`) und liefert `#RRGGBB`. Nicht erkannt → `null`.</summary>
        public static string Farbe(string s)
        {
            // Surrounding spaces are trimmed, and the hex digits are upper-cased. Example: " abc"
            // matches the three-digit form and becomes "#AABBCC".
            if (string.IsNullOrEmpty(s)) return null;
            s = s.Trim();
            var m = hex6.Match(s);
            if (m.Success) return "#" + m.Groups[1].Value.ToUpperInvariant();
            m = hex3.Match(s);
            if (m.Success) { var g = m.Groups[1].Value.ToUpperInvariant(); return "#" + g[0] + g[0] + g[1] + g[1] + g[2] + g[2]; }
            return null;
        }

        private static readonly Regex hex6 = new Regex("^#?([0-9a-fA-F]{6})$");
        private static readonly Regex hex3 = new Regex("^#?([0-9a-fA-F]{3})$");

        // ── Datum und Uhrzeit ──

        /// <summary>Immer im eindeutigen Wortlaut — nie `2026-06-28T18:00:00Z`.</summary>
        public static string Zeit(DateTimeOffset t) => t.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);

        // ── JSON lesen und schreiben ──
        public static string Text(object o)
        {
            // Each serializer is used by only one thread at a time, because every call locks the
            // instance it uses.
            lock (js) { return js.Serialize(o); }
        }

        public static Dictionary<string, object> Objekt(string s)
        {
            // If the JSON's top level is not an object (for example an array), the cast yields
            // null.
            lock (js) { return js.DeserializeObject(s) as Dictionary<string, object>; }
        }

        public static Dictionary<string, object> ObjektGross(string s)
        {
            lock (gross) { return gross.DeserializeObject(s) as Dictionary<string, object>; }
        }

        public static object Wert(string s)
        {
            lock (js) { return js.DeserializeObject(s); }
        }

        // ── Werte aus tiefen Strukturen ──
        public static object Hole(object o, string pfad)
        {
            // Walks one key per dot-separated segment, so "a.b" reads o["a"]["b"]. A missing key,
            // or any step that is not a dictionary, returns null.
            foreach (var schl in pfad.Split('.'))
            {
                var d = o as Dictionary<string, object>;
                if (d != null && d.TryGetValue(schl, out o)) continue;
                return null;
            }
            return o;
        }

        public static string Str(object o, string pfad)
        {
            var v = Hole(o, pfad);
            return v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static double? Zahl(object o)
        {
            if (o == null) return null;
            if (o is int || o is long || o is double || o is decimal || o is float)
                return Convert.ToDouble(o, CultureInfo.InvariantCulture);
            double d;
            // Strings are parsed with the invariant culture: "1.5" gives 1.5, while "1,5" gives
            // null. Other types, such as bool, also give null.
            if (o is string && double.TryParse((string)o, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            return null;
        }
    }
}

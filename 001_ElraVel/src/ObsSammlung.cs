/*
 * Builds an OBS scene collection offline from the fixed scene and source plan in ObsPlan, and
 * stores the OBS connection settings with the password protected by DPAPI. Erzeugen walks
 * ObsPlan.Szenen and then ObsPlan.Quellen, giving each name one GUID so that scene items point at
 * their browser source entry, and Speichern serializes the result with Json.Text. ObsSpeicher
 * reads and writes ObsEinst as obs.json, and Laden always runs Normalisieren so callers get values
 * inside their ranges. ObsPlan also compares live browser-source settings with the plan, using OBS
 * defaults for keys the live side leaves out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace ElraVel
{
    /// <summary>
    /// Die fertige Szenensammlung als OBS-Datei (*.json, Sammlung → Importieren), aus demselben
    /// Bauplan wie die Einrichtung über das Fenster, aber ohne eine Verbindung zu OBS.
    /// </summary>
    public static class ObsSammlung
    {
        /// <summary>Welche OBS-Fassung die Datei erzeugt hat.</summary>
        const long PrevVer = 30L << 24;

        /// <summary>Erzeugt die Sammlung als Wörterbuch, das sich mit derselben Schreibart wie
        /// sonst serialisieren lässt.</summary>
        public static Dictionary<string, object> Erzeugen(string basis, string name)
        {
            // One GUID per name, created on first use and reused after that, so a scene item's
            // source_uuid equals the uuid of the source entry with the same name; Hype, for
            // example, sits in five scenes and all five items point at its single entry.
            var uuids = new Dictionary<string, string>();
            Func<string, string> id = n => { string u; if (!uuids.TryGetValue(n, out u)) uuids[n] = u = Guid.NewGuid().ToString(); return u; };
            var alle = new List<object>();
            foreach (ObsSzene s in ObsPlan.Szenen)
            {
                var einzeln = new List<object>();
                // Item ids count up from 1 inside each scene, and id_counter gets the last one;
                // the start scene has six sources, so its items get ids 1 to 6 and id_counter 6.
                int reihe = 0;
                foreach (ObsQuelle q in s.Quellen) einzeln.Add(Element(q.Name, id(q.Name), ++reihe));
                // Scenes are sources of kind "scene" with mixer 0, and they go into the list
                // before any browser source.
                alle.Add(Quelle("scene", s.Name, id(s.Name), new Dictionary<string, object>
                {
                    { "id_counter", reihe }, { "custom_size", false }, { "items", einzeln }
                }, 0));
            }
            // Each planned source is exported once, however many scenes use it; only sources with
            // Ton set get mixer 255, which in this plan is the alerts source alone.
            foreach (ObsQuelle q in ObsPlan.Quellen)
                alle.Add(Quelle(ObsPlan.BrowserArt, q.Name, id(q.Name), ObsPlan.BrowserEinstellungen(q, basis), q.Ton ? 255 : 0));
            // The first planned scene becomes both the current and the program scene; Szenen is a
            // fixed non-empty array, so index 0 exists.
            string erste = ObsPlan.Szenen[0].Name;
            // The two audio devices further down get fresh GUIDs that are not tied to any plan
            // name.
            return new Dictionary<string, object>
            {
                { "name", name },
                { "current_scene", erste }, { "current_program_scene", erste },
                { "scene_order", ObsPlan.Szenen.Select(s => (object)new Dictionary<string, object> { { "name", s.Name } }).ToList() },
                { "sources", alle },
                { "groups", new List<object>() },
                { "transitions", new List<object>() },
                { "transition_duration", 300 },
                { "quick_transitions", new List<object>() },
                { "saved_projectors", new List<object>() },
                { "preview_locked", false }, { "scaling_enabled", false }, { "scaling_level", 0 },
                { "scaling_off_x", 0.0 }, { "scaling_off_y", 0.0 },
                { "modules", new Dictionary<string, object>() },
                { "DesktopAudioDevice1", Quelle("wasapi_output_capture", "Desktop-Audio", Guid.NewGuid().ToString(), new Dictionary<string, object> { { "device_id", "default" } }, 255) },
                { "AuxAudioDevice1", Quelle("wasapi_input_capture", "Mikrofon/AUX", Guid.NewGuid().ToString(), new Dictionary<string, object> { { "device_id", "default" } }, 255) },
            };
        }

        /// <summary>
        /// Fields shared by every source entry; the kind goes into both id and versioned_id, and
        /// each entry carries the same PrevVer.
        /// </summary>
        static Dictionary<string, object> Quelle(string art, string name, string uuid, Dictionary<string, object> einstellungen, int mixer)
        {
            return new Dictionary<string, object>
            {
                { "prev_ver", PrevVer }, { "name", name }, { "uuid", uuid },
                { "id", art }, { "versioned_id", art }, { "settings", einstellungen },
                { "mixers", mixer }, { "sync", 0 }, { "flags", 0 }, { "volume", 1.0 }, { "balance", 0.5 },
                { "enabled", true }, { "muted", false }, { "push-to-mute", false }, { "push-to-mute-delay", 0 },
                { "push-to-talk", false }, { "push-to-talk-delay", 0 }, { "hotkeys", new Dictionary<string, object>() },
                { "deinterlace_mode", 0 }, { "deinterlace_field_order", 0 }, { "monitoring_type", 0 },
                { "private_settings", new Dictionary<string, object>() }, { "filters", new List<object>() }
            };
        }

        /// <summary>
        /// One scene item stretched over the canvas: position 0,0, with bounds fixed at 1920 by
        /// 1080 to match width and height in BrowserEinstellungen; id is the per-scene number
        /// handed in by Erzeugen.
        /// </summary>
        static Dictionary<string, object> Element(string name, string uuid, int id)
        {
            // Builds an x/y pair as doubles, used for pos, scale and bounds.
            Func<double, double, Dictionary<string, object>> paar = (x, y) => new Dictionary<string, object> { { "x", x }, { "y", y } };
            return new Dictionary<string, object>
            {
                { "name", name }, { "source_uuid", uuid }, { "visible", true }, { "locked", false }, { "rot", 0.0 },
                { "pos", paar(0, 0) }, { "scale", paar(1, 1) }, { "align", 5 },
                { "bounds_type", 2 }, { "bounds_align", 0 }, { "bounds_crop", false }, { "bounds", paar(1920, 1080) },
                { "crop_left", 0 }, { "crop_top", 0 }, { "crop_right", 0 }, { "crop_bottom", 0 },
                { "id", id }, { "group_item_backup", false }, { "scale_filter", "disable" }, { "blend_method", "default" },
                { "blend_type", "normal" }, { "show_transition", new Dictionary<string, object> { { "duration", 0 } } },
                { "hide_transition", new Dictionary<string, object> { { "duration", 0 } } }, { "private_settings", new Dictionary<string, object>() }
            };
        }

        /// <summary>
        /// Writes the collection under a fixed collection name as UTF-8 without a byte-order mark;
        /// basis is the address prefix every browser source URL is built from.
        /// </summary>
        public static void Speichern(string datei, string basis)
        {
            string text = Json.Text(Erzeugen(basis, "GlowCast"));
            File.WriteAllText(datei, text, new UTF8Encoding(false));
        }
    }

    #region ObsSpeicher
    /// <summary>
    /// Connection and watcher settings kept in obs.json; a new instance starts with the initializer
    /// values, and Normalisieren pulls loaded values back into range.
    /// </summary>
    public class ObsEinst
    {
        public string host = "localhost";
        public int port = 4455;
        public bool aktiv;
        /// <summary>
        /// Holds the Base64 output of ObsSpeicher.Verschluesseln, not the password itself.
        /// </summary>
        public string passwortDpapi = "";
        public bool automatikSitzung = true;
        /// <summary>
        /// Normalisieren replaces it with a fresh 48-character token whenever it is empty or
        /// shorter than 32 characters.
        /// </summary>
        public string dockToken = "";

        public bool studioVorschau;
        public int streamlabsPort = 59650;
        public string streamlabsTokenDpapi = "";

        public bool automatikEndeSzene;

        public bool automatikCountdown;

        public bool wacheMikro = true;
        public bool wacheSzene = true;
        public bool wacheRaid = true;
        public bool wacheGesundheit = true;

        public string wacheMikroName = "";

        /// <summary>
        /// Normalisieren keeps these within 5 to 600 seconds and 1 to 240 minutes.
        /// </summary>
        public int wacheMikroSek = 20, wacheSzeneMin = 15;

        public void Normalisieren()
        {
            // The whitespace check runs before Trim, so a null host becomes localhost instead of
            // reaching Trim.
            if (string.IsNullOrWhiteSpace(host)) host = "localhost";
            host = host.Trim();
            // An out-of-range port such as 0 or 70000 falls back to 4455; streamlabsPort is
            // handled the same way with its own default.
            if (port < 1 || port > 65535) port = 4455;
            if (passwortDpapi == null) passwortDpapi = "";
            if (streamlabsPort < 1 || streamlabsPort > 65535) streamlabsPort = 59650;
            if (streamlabsTokenDpapi == null) streamlabsTokenDpapi = "";
            wacheMikroName = (wacheMikroName ?? "").Trim();
            // Names longer than 200 characters are cut to their first 200.
            if (wacheMikroName.Length > 200) wacheMikroName = wacheMikroName.Substring(0, 200);
            // Clamps into range: 3 seconds becomes 5 and 1000 becomes 600; for minutes, 0 becomes
            // 1 and 300 becomes 240.
            wacheMikroSek = Math.Max(5, Math.Min(600, wacheMikroSek));
            wacheSzeneMin = Math.Max(1, Math.Min(240, wacheSzeneMin));
            // Tokens from NeuerToken are 48 characters long, so they pass this check and stay the
            // same across loads.
            if (string.IsNullOrEmpty(dockToken) || dockToken.Length < 32) dockToken = ObsSpeicher.NeuerToken();
        }
    }

    public static class ObsSpeicher
    {
        /// <summary>
        /// Extra entropy bound into every protect and unprotect call; changing it makes all stored
        /// secrets unreadable, and Entschluesseln then returns an empty string.
        /// </summary>
        static readonly byte[] Entropie = Encoding.UTF8.GetBytes("GlowCast.OBS.Passwort.v1");

        static string Datei
        {
            get { return Path.Combine(Speicher.Ordner, "obs.json"); }
        }

        /// <summary>
        /// Always returns an instance: disabled storage, a missing file, or a file that fails to
        /// read or parse all lead to defaults, and Normalisieren runs in every case.
        /// </summary>
        public static ObsEinst Laden()
        {
            ObsEinst e = null;
            if (!Speicher.Aus)
                try
                {
                    if (File.Exists(Datei))
                        e = new JavaScriptSerializer().Deserialize<ObsEinst>(File.ReadAllText(Datei, Encoding.UTF8));
                }
                catch (Exception)
                {
                    // Keeps a copy of the unreadable file beside it, overwriting any earlier copy,
                    // before defaults are used; a failing copy is ignored.
                    try { File.Copy(Datei, Datei + ".defekt", true); } catch (Exception) { }
                }
            // A file whose content deserializes to null also ends up with defaults here.
            if (e == null) e = new ObsEinst();
            e.Normalisieren();
            return e;
        }

        /// <summary>
        /// Does nothing while storage is off; errors are logged, not thrown.
        /// </summary>
        public static void Speichern(ObsEinst e)
        {
            if (Speicher.Aus) return;
            try
            {
                Directory.CreateDirectory(Speicher.Ordner);
                // Writing to a temporary file first means an interrupted write leaves the existing
                // obs.json as it was; Replace swaps the new file in without keeping a backup, and
                // Move is used when there is no file yet to replace.
                string tmp = Datei + ".tmp";
                File.WriteAllText(tmp, Json.Text(e), new UTF8Encoding(false));
                if (File.Exists(Datei)) File.Replace(tmp, Datei, null);
                else File.Move(tmp, Datei);
            }
            catch (Exception ex) { Protokoll.Schreibe("OBS-Einstellungen speichern: " + ex.Message); }
        }

        /// <summary>Passwort nur für dieses Benutzer-Konto lesbar; ein kopiertes Profil liest nichts.</summary>
        public static string Verschluesseln(string klar)
        {
            // Null or empty input stays empty, so an empty stored value means no password.
            if (string.IsNullOrEmpty(klar)) return "";
            // CurrentUser scope ties the result to this Windows account.
            byte[] b = ProtectedData.Protect(Encoding.UTF8.GetBytes(klar), Entropie, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(b);
        }

        public static string Entschluesseln(string geschuetzt)
        {
            if (string.IsNullOrEmpty(geschuetzt)) return "";
            try
            {
                byte[] b = ProtectedData.Unprotect(Convert.FromBase64String(geschuetzt), Entropie, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(b);
            }
            catch (Exception)
            {
                // Any failure, such as bad Base64 or data protected under another account, reads
                // the same as no password.
                return "";
            }
        }

        /// <summary>48 Zeichen a-f/0-9.</summary>
        public static string NeuerToken()
        {
            // 24 random bytes from a cryptographic generator; BitConverter writes two hex digits
            // per byte separated by dashes, so removing the dashes leaves 48 characters, which are
            // then lower-cased.
            byte[] b = new byte[24];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }
    }
    #endregion

    #region ObsEinrichtung

    /// <summary>Eine vom Pult ausgelieferte Live-Quelle, mit deutschem und englischem Namen.</summary>
    public class ObsQuelle
    {
        public readonly string NameDe;
        public readonly string NameEn;
        /// <summary>
        /// Path relative to the overlay address, possibly with a query string; BrowserEinstellungen
        /// appends it to basis as is, so basis must bring its own trailing separator.
        /// </summary>
        public readonly string Datei;
        /// <summary>
        /// Turns on reroute_audio in the browser settings and gives the exported source mixer 255
        /// instead of 0.
        /// </summary>
        public readonly bool Ton;

        public ObsQuelle(string nameDe, string nameEn, string datei, bool ton)
        {
            NameDe = nameDe; NameEn = nameEn; Datei = datei; Ton = ton;
        }

        /// <summary>
        /// Prefixed display name, with the language chosen by ObsPlan.Name.
        /// </summary>
        public string Name
        {
            get { return ObsPlan.Name(NameDe, NameEn); }
        }

        public string[] Namen
        {
            get { return ObsPlan.Fassungen(NameDe, NameEn); }
        }

        /// <summary>
        /// Matches only the exact stored German or English name with ordinal comparison, so a
        /// source renamed in OBS is not recognized.
        /// </summary>
        public bool Hat(string name)
        {
            return name != null && (name == NameDe || name == NameEn);
        }
    }

    public class ObsSzene
    {
        /// <summary>
        /// Language-independent key that SzeneMitId looks up.
        /// </summary>
        public readonly string Id;
        public readonly string NameDe;
        public readonly string NameEn;
        /// <summary>
        /// Order here becomes item order in the exported scene, with the first source getting id 1.
        /// </summary>
        public readonly ObsQuelle[] Quellen;

        public ObsSzene(string id, string nameDe, string nameEn, params ObsQuelle[] q)
        {
            Id = id; NameDe = nameDe; NameEn = nameEn; Quellen = q;
        }

        public string Name
        {
            get { return ObsPlan.Name(NameDe, NameEn); }
        }

        public string[] Namen
        {
            get { return ObsPlan.Fassungen(NameDe, NameEn); }
        }

        /// <summary>Gemeint, egal in welcher Fassung diese Szene angelegt wurde.</summary>
        public bool Hat(string name)
        {
            return name != null && (name == NameDe || name == NameEn);
        }
    }

    /// <summary>
    /// Die Szenen und Quellen, die für die GlowCast-Einrichtung in OBS genutzt werden.
    /// </summary>
    public static class ObsPlan
    {
        /// <summary>
        /// Kern strips it and Name and Fassungen put it back in front, so a name never carries it
        /// twice.
        /// </summary>
        public const string Praefix = "GlowCast · ";
        public const string BrowserArt = "browser_source";

        /// <summary>
        /// Returns null when no scene has that id.
        /// </summary>
        public static ObsSzene SzeneMitId(string id)
        {
            return Szenen.FirstOrDefault(s => s.Id == id);
        }

        public static ObsSzene SzeneMitName(string name)
        {
            // Returns null when the name matches neither stored name of any scene.
            return Szenen.FirstOrDefault(s => s.Hat(name));
        }

        /// <summary>Der Name ohne das gemeinsame Präfix.</summary>
        static string Kern(string n)
        {
            // Ordinal check; only a single leading copy of the prefix is removed.
            if (!n.StartsWith(Praefix, StringComparison.Ordinal)) return n;
            return n.Substring(Praefix.Length);
        }

        internal static string Name(string de, string en)
        {
            // Both names lose the prefix, the bare forms go to Sprache.Paar, and the prefix is put
            // back in front of whatever it returns.
            return Praefix + Sprache.Paar(Kern(de), Kern(en), "obs:");
        }

        internal static string[] Fassungen(string de, string en)
        {
            // Each language variant gets the prefix back in front.
            return Sprache.Fassungen(Kern(de), Kern(en), "obs:").Select(n => Praefix + n).ToArray();
        }

        public static Dictionary<string, object> BrowserEinstellungen(ObsQuelle q, string basis)
        {
            // Planned settings for one overlay source; the URL is basis followed directly by the
            // source's path.
            return new Dictionary<string, object>
            {
                { "is_local_file", false }, { "url", basis + q.Datei }, { "width", 1920 }, { "height", 1080 },
                { "fps_custom", false }, { "fps", 60 }, { "reroute_audio", q.Ton }, { "shutdown", false },
                { "restart_when_active", false }, { "css", "" }, { "webpage_control_level", 1 }
            };
        }

        /// <summary>Welche Einstellungen vom Plan abweichen; was fehlt, gilt mit dem OBS-Standardwert.</summary>
        public static List<string> Abweichungen(Dictionary<string, object> ist, Dictionary<string, object> soll)
        {
            var liste = new List<string>();
            // Only planned keys are checked; extra keys in the live settings are ignored.
            foreach (KeyValuePair<string, object> p in soll)
            {
                object wert;
                // When the live settings are null or lack the key, the default from
                // BrowserStandard is compared instead; a key missing there too leaves wert null.
                // Example: planned fps 60 with no live fps compares against 30 and is listed,
                // while planned shutdown false with no live value compares against false and is
                // not.
                if (ist == null || !ist.TryGetValue(p.Key, out wert)) BrowserStandard.TryGetValue(p.Key, out wert);
                if (!Gleich(wert, p.Value)) liste.Add(p.Key);
            }
            return liste;
        }

        static bool Gleich(object a, object b)
        {
            // Two nulls count as equal, a single null as different.
            if (a == null || b == null) return a == null && b == null;
            // A bool only equals another bool, so true never matches 1.
            if (a is bool || b is bool) return a is bool && b is bool && (bool)a == (bool)b;
            double? x = Json.Zahl(a);
            double? y = Json.Zahl(b);
            // Values both read as numbers by Json.Zahl compare by value unless one is a string, so
            // 60 and 60.0 match; a string "60" goes on to the text comparison and still equals 60
            // there.
            if (x.HasValue && y.HasValue && !(a is string) && !(b is string)) return Math.Abs(x.Value - y.Value) < 1e-9;
            // Anything else compares as invariant-culture text, case-sensitively.
            return string.Equals(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.Ordinal);
        }

        /// <summary>Die abweichenden Schlüssel in Klartext für die Anzeige.</summary>
        public static string SchluesselText(List<string> k)
        {
            // fps and fps_custom share one label.
            var namen = new Dictionary<string, string>
            {
                { "url", Sprache.T("Adresse") }, { "width", Sprache.T("Breite") }, { "height", Sprache.T("Höhe") },
                { "fps", Sprache.T("Bildrate") }, { "fps_custom", Sprache.T("Bildrate") },
                { "reroute_audio", Sprache.T("Audio über OBS") }, { "shutdown", Sprache.T("Abschalten wenn unsichtbar") },
                { "restart_when_active", Sprache.T("Neuladen bei Szenenwechsel") }, { "css", Sprache.T("eigenes CSS") },
                { "webpage_control_level", Sprache.T("Seitenberechtigung") }, { "is_local_file", Sprache.T("lokale Datei") }
            };
            // Unknown keys are shown as they are; Distinct keeps the first occurrence of each
            // label, so fps together with fps_custom shows a single label.
            return string.Join(", ", k.Select(x => namen.ContainsKey(x) ? namen[x] : x).Distinct());
        }

        /// <summary>
        /// Static fields initialize in textual order, so these sources must stay above Quellen and
        /// Szenen, which would otherwise hold nulls.
        /// </summary>
        public static readonly ObsQuelle Start = new ObsQuelle("GlowCast · Start-Overlay", "GlowCast · Starting Soon Overlay", "start.html", false);
        public static readonly ObsQuelle Pause = new ObsQuelle("GlowCast · Pause-Overlay", "GlowCast · BRB Overlay", "pause.html", false);
        public static readonly ObsQuelle Ende = new ObsQuelle("GlowCast · Ende-Overlay", "GlowCast · Ending Overlay", "ende.html", false);
        public static readonly ObsQuelle Ingame = new ObsQuelle("GlowCast · Ingame-Overlay", "GlowCast · In-Game Overlay", "ingame.html", false);
        public static readonly ObsQuelle Chat = new ObsQuelle("GlowCast · Chat", "GlowCast · Chat", "chat.html", false);
        public static readonly ObsQuelle Alerts = new ObsQuelle("GlowCast · Alerts", "GlowCast · Alerts", "alerts.html", true);
        public static readonly ObsQuelle Hype = new ObsQuelle("GlowCast · Hype-Meter", "GlowCast · Hype Meter", "hype.html", false);
        /// <summary>
        /// Shares its page with Pause and selects its variant through the query string;
        /// JustChatting and ChatRechts work the same way.
        /// </summary>
        public static readonly ObsQuelle Offline = new ObsQuelle("GlowCast · Offline-Overlay", "GlowCast · Offline Overlay", "pause.html?modus=offline", false);
        public static readonly ObsQuelle JustChatting = new ObsQuelle("GlowCast · Just-Chatting-Overlay", "GlowCast · Just Chatting Overlay", "ingame.html?modus=justchatting", false);
        public static readonly ObsQuelle ChatRechts = new ObsQuelle("GlowCast · Chat rechts", "GlowCast · Chat Right", "chat.html?position=rechts", false);
        public static readonly ObsQuelle Uebergang = new ObsQuelle("GlowCast · Übergang", "GlowCast · Transition", "uebergang.html", false);
        public static readonly ObsQuelle Shoutout = new ObsQuelle("GlowCast · Shoutout", "GlowCast · Shoutout", "shoutout.html", false);
        public static readonly ObsQuelle Werbung = new ObsQuelle("GlowCast · Werbepause", "GlowCast · Ad Break", "werbung.html", false);

        public static readonly ObsQuelle[] Quellen =
        {
            Start, Pause, Ende, Ingame, Chat, Alerts, Hype, Offline, JustChatting, ChatRechts, Uebergang, Shoutout, Werbung
        };

        /// <summary>
        /// The first entry is the scene Erzeugen makes current; the offline scene carries only its
        /// overlay and the transition.
        /// </summary>
        public static readonly ObsSzene[] Szenen =
        {
            new ObsSzene("start", "GlowCast · Start", "GlowCast · Starting Soon", Start, Hype, Werbung, Shoutout, Alerts, Uebergang),
            new ObsSzene("pause", "GlowCast · Pause", "GlowCast · Be Right Back", Pause, Hype, Werbung, Shoutout, Alerts, Uebergang),
            new ObsSzene("ende", "GlowCast · Ende", "GlowCast · Ending", Ende, Hype, Werbung, Shoutout, Alerts, Uebergang),
            new ObsSzene("ingame", "GlowCast · Ingame", "GlowCast · In Game", Ingame, Chat, Hype, Werbung, Shoutout, Alerts, Uebergang),
            new ObsSzene("justchatting", "GlowCast · Just Chatting", "GlowCast · Just Chatting", JustChatting, ChatRechts, Hype, Werbung, Shoutout, Alerts, Uebergang),
            new ObsSzene("offline", "GlowCast · Offline", "GlowCast · Offline", Offline, Uebergang)
        };

        /// <summary>Die Standardwerte einer Browserquelle in OBS.</summary>
        static readonly Dictionary<string, object> BrowserStandard = new Dictionary<string, object>
        {
            { "is_local_file", false }, { "url", "https://obsproject.com/browser-source" }, { "width", 800 }, { "height", 600 },
            { "fps_custom", false }, { "fps", 30 }, { "reroute_audio", false }, { "shutdown", false },
            { "restart_when_active", false }, { "css", "body { background-color: rgba(0, 0, 0, 0); margin: 0px auto; overflow: hidden; }" },
            { "webpage_control_level", 1 }
        };
    }
    #endregion
}

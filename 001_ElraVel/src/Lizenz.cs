/*
 * Decides offline whether Pro is unlocked and which pages, files and background variants are free,
 * so that there is no server check. The key check in Pruefen runs in this order: format, then
 * validity, then the block list. Eintragen, Entfernen and Laden all end in Setzen. Setzen swaps
 * the stored key under the lock and raises Geaendert only on a real change. Premium is true with a
 * valid key or during the trial phase, and most feature flags and the page and variant gates
 * derive from it. Call Laden at start-up so the trial, reward and saved-key state is loaded first.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace ElraVel
{
    /// <summary>
    /// Lizenz ohne Server: ein 20-Zeichen-Schlüssel schaltet Pro frei.
    /// </summary>
    public static class Lizenz
    {
        private static readonly long[] Gesperrt = new long[0];
        private static readonly object sperre = new object();
        /// <summary>
        /// Holds the key in the formatted form produced by Lizenzschluessel.Formatiert, because
        /// both Eintragen and Laden format before calling Setzen; reads and writes go through
        /// sperre.
        /// </summary>
        private static string schluessel;          // null, solange Basic
        /// <summary>
        /// Public and mutable, and Datei is recomputed from it on every access, so changing Ordner
        /// redirects later reads, writes and deletes.
        /// </summary>
        public static string Ordner = Produkt.DatenOrdner;
        private static string Datei { get { return Path.Combine(Ordner, "lizenz.txt"); } }
        public static event Action Geaendert;

        public static bool Premium
        {
            // Only the key read is locked; with no key the answer falls through to the trial
            // phase, so a Basic user in the trial still counts as Premium.
            get { lock (sperre) { if (schluessel != null) return true; } return ProbePhase.Aktiv; }
        }
        public static string Schluessel { get { lock (sperre) return schluessel; } }
        public static string Verdeckt
        {
            // For a key in the 23-character form XXXXX-XXXXX-XXXXX-XXXXX, index 18 starts the last
            // group. A formatted key therefore shows its first and last groups, with the middle
            // masked; with no key the result is "".
            get { string s = Schluessel; return s == null ? "" : s.Substring(0, 5) + "-•••••-•••••-" + s.Substring(18); }
        }

        // Immer freie Hintergründe; die Variante des Monats rotiert durch die übrigen.
        public static readonly string[] BasicVarianten = new[] {
            "synthwave", "clean", "swiss", "papier", "bauplan", "noir"
        };
        // Saisonale Varianten, frei in ihrem Zeitfenster, auch über den Jahreswechsel.
        public sealed class Drop { public string Variante; public int VonMonat, VonTag, BisMonat, BisTag; }
        public static readonly Drop[] Drops = new[] {
            new Drop { Variante = "sakura",     VonMonat = 3,  VonTag = 20, BisMonat = 4,  BisTag = 30 },
            new Drop { Variante = "kuerbis",    VonMonat = 10, VonTag = 15, BisMonat = 11, BisTag = 2 },
            new Drop { Variante = "winterdorf", VonMonat = 12, VonTag = 1,  BisMonat = 1,  BisTag = 6 }
        };
        /// <summary>Seiten, die nur mit Pro laufen.</summary>
        public static readonly string[] PremiumSeiten = new[] {
            "ingame.html", "hype.html", "dock.html", "ereignisse.html", "ziel.html", "uebergang.html", "hypetrain.html",
            "umfrage.html", "grafik.html", "stimmung.html", "musik.html", "timer.html", "shoutout.html",
            "werbung.html", "emotewand.html", "bestenliste.html", "tauziehen.html", "level.html", "quest.html",
            "story.html", "ruhmeshalle.html", "bingo.html", "zeitkapsel.html", "pixelwand.html", "boss.html",
            "welt.html", "battle.html", "clip.html", "untertitel.html"
        };
        /// <summary>VIP-Stile, freigeschaltet über die Belohnungen.</summary>
        public static readonly string[] VipVarianten = new[] {
            "prisma", "kathedrale", "magma", "polarlicht", "kintsugi"
        };

        public static string VarianteDesMonats(DateTime jetzt)
        {
            // The rotation is every configured variant except the basic ones, so a basic variant
            // is never picked as the variant of the month. It needs at least one entry, because
            // the modulo divides by the count.
            string[] rotation = Einstellungen.Varianten.Where(v => Array.IndexOf(BasicVarianten, v) < 0).ToArray();
            // Counts months since year zero so the index advances by one each month and wraps at
            // the count. For example, March 2025 gives 2025*12+2 = 24302, and with 10 rotating
            // variants 24302 % 10 = 2.
            return rotation[(jetzt.Year * 12 + jetzt.Month - 1) % rotation.Length];
        }
        public static string VarianteDesMonats() { return VarianteDesMonats(DateTime.Now); }

        public static Drop AktuellerDrop(DateTime jetzt, out DateTime bis)
        {
            DateTime heute = jetzt.Date;
            foreach (Drop d in Drops) {
                // Both dates are built in the current year. A window whose end month is before its
                // start month crosses the year end and is shifted below.
                DateTime von = new DateTime(heute.Year, d.VonMonat, d.VonTag);
                DateTime ende = new DateTime(heute.Year, d.BisMonat, d.BisTag);
                if (ende < von) {
                    // Example for winterdorf (Dec 1 to Jan 6). On Dec 10 the end moves to Jan 6 of
                    // next year. On Jan 3 the start moves back to Dec 1 of last year, so both
                    // dates are inside.
                    if (heute >= von) ende = ende.AddYears(1);
                    else von = von.AddYears(-1);
                }
                // The first matching drop wins. bis receives the inclusive last day, and when
                // nothing matches it is MinValue and the result is null.
                if (heute >= von && heute <= ende) { bis = ende; return d; }
            }
            bis = DateTime.MinValue;
            return null;
        }
        public static string DropVariante()
        {
            DateTime bis;
            Drop d = AktuellerDrop(DateTime.Now, out bis);
            return d != null ? d.Variante : null;
        }

        public static bool VipFrei(string v) { return Belohnung.Frei(v); }

        /// <summary>Hintergründe: Basic die sechs festen, die Variante des Monats und den laufenden Drop; Pro alle.</summary>
        public static bool VarianteFrei(string v)
        {
            // The order matters. VIP and reward styles are checked first, so Premium alone never
            // unlocks them; only the remaining variants fall through to the Pro, basic, monthly
            // and drop rules.
            if (Array.IndexOf(VipVarianten, v) >= 0) return VipFrei(v);
            // Belohnungs-Stile gelten nur nach ihrer eigenen Freigabe, auch mit Pro.
            if (Belohnung.Ist(v)) return Belohnung.Frei(v);
            return Premium || Array.IndexOf(BasicVarianten, v) >= 0 || v == VarianteDesMonats() || v == DropVariante();
        }
        public static bool SeiteFrei(string datei)
        {
            // Strips any query string and lowercases before the lookup, so "Ingame.html?x=1"
            // matches "ingame.html"; null is treated as an empty name and is therefore free.
            if (!Premium) return Array.IndexOf(PremiumSeiten, (datei ?? "").Split('?')[0].ToLowerInvariant()) < 0;
            return true;
        }
        public static bool EigeneFarbenFrei { get { return Premium; } }
        public static bool AlertMedienFrei { get { return Premium; } }
        public static bool UebergangFrei { get { return Premium; } }
        public static bool YouTubeFrei { get { return Premium; } }
        public static bool KickFrei { get { return Premium; } }
        public static bool ObsFrei { get { return Premium; } }
        public static bool DateiFrei(string relativ)
        {
            // Dateien unter varianten/<name>/ folgen der Freigabe ihrer Variante.
            string p = (relativ ?? "").Replace('\\', '/').TrimStart('/').ToLowerInvariant();
            // The page check sees the whole relative path, so a premium page name only matches
            // when it sits at the root.
            if (!SeiteFrei(p)) return false;
            if (p.StartsWith("varianten/", StringComparison.Ordinal)) {
                // 10 is the length of "varianten/". The next segment, or the rest when there is no
                // further slash, is the variant name, such as "sakura", which then follows
                // VarianteFrei.
                string rest = p.Substring(10);
                int slash = rest.IndexOf('/');
                string v = slash < 0 ? rest : rest.Substring(0, slash);
                return VarianteFrei(v);
            }
            return true;
        }

        /// <summary>Prüft ohne Netz, ob die Zeichen als 20-Zeichen-Schlüssel stimmen.</summary>
        public static Ergebnis Pruefen(string eingabe)
        {
            // A null result from Roh means the input does not even have the key shape; that is
            // reported as Format, before the validity check runs.
            if (Lizenzschluessel.Roh(eingabe) == null) return Ergebnis.Format;
            long id = Lizenzschluessel.Pruefen(eingabe);
            // A negative id from the checker means the characters are well-formed but do not form
            // a valid key.
            if (id < 0) return Ergebnis.Ungueltig;
            if (Array.IndexOf(Gesperrt, id) >= 0) return Ergebnis.Gesperrt;
            return Ergebnis.Ok;
        }
        public enum Ergebnis { Ok, Format, Ungueltig, Gesperrt }
        public static string Text(Ergebnis e)
        {
            switch (e) {
                case Ergebnis.Ok: return Sprache.T("Pro ist freigeschaltet.");
                case Ergebnis.Format: return Sprache.T("Der Schlüssel hat 20 Zeichen im Format XXXXX-XXXXX-XXXXX-XXXXX.");
                case Ergebnis.Gesperrt: return Sprache.T("Dieser Schlüssel wurde gesperrt.");
                default: return Sprache.T("Dieser Schlüssel ist ungültig. Bitte auf Tippfehler prüfen.");
            }
        }

        /// <summary>
        /// Prüft den Schlüssel und schaltet Pro frei; auf Wunsch wird er gespeichert.
        /// </summary>
        public static Ergebnis Eintragen(string eingabe, bool speichern)
        {
            Ergebnis e = Pruefen(eingabe);
            if (e != Ergebnis.Ok) return e;
            string f = Lizenzschluessel.Formatiert(eingabe);
            // Writing comes before Setzen, but Schreiben logs its own failures, so Pro is still
            // unlocked for this session even when the file cannot be saved.
            if (speichern) Schreiben(f);
            Setzen(f);
            return e;
        }
        public static void Entfernen(bool speichern)
        {
            // A failed delete is only logged; Setzen still clears the key, so Pro ends for this
            // session even if the file remains.
            if (speichern) { try { if (File.Exists(Datei)) File.Delete(Datei); } catch (Exception x) { Protokoll.Schreibe("Lizenz entfernen fehlgeschlagen: " + x.Message); } }
            Setzen(null);
        }

        public static void Laden()
        {
            // Loads the reward and trial state before Setzen can raise Geaendert, so Premium and
            // VarianteFrei already reflect them then.
            Belohnung.Laden();
            ProbePhase.Laden();
            string roh = null;
            try { if (File.Exists(Datei)) roh = File.ReadAllText(Datei, Encoding.UTF8).Trim(); }
            catch (Exception x) { Protokoll.Schreibe("Lizenz lesen fehlgeschlagen: " + x.Message); }
            // A missing, unreadable or blank file all end as Basic.
            if (string.IsNullOrEmpty(roh)) { Setzen(null); return; }
            Ergebnis e = Pruefen(roh);
            if (e != Ergebnis.Ok) Protokoll.Schreibe("Gespeicherter Lizenzschlüssel gilt nicht: " + e);
            // An invalid saved key is logged and treated as Basic, but the file itself is left in
            // place.
            Setzen(e == Ergebnis.Ok ? Lizenzschluessel.Formatiert(roh) : null);
        }
        private static void Schreiben(string f)
        {
            try {
                Directory.CreateDirectory(Ordner);
                // Writes UTF-8 without a byte order mark and adds a trailing newline; Laden trims
                // the text before checking it.
                File.WriteAllText(Datei, f + Environment.NewLine, new UTF8Encoding(false));
            }
            catch (Exception x) { Protokoll.Schreibe("Lizenz speichern fehlgeschlagen: " + x.Message); }
        }
        /// <summary>Meldet eine Änderung der Freischaltung, ohne den Schlüssel zu ändern.</summary>
        public static void Melden()
        {
            // Copies the delegate to a local first, so a handler removed on another thread between
            // the null check and the call cannot cause a null call.
            Action h = Geaendert; if (h != null) h();
        }
        private static void Setzen(string s)
        {
            bool geaendert;
            // The comparison and the assignment share one lock, so two concurrent calls cannot
            // both see a change for the same value.
            lock (sperre) { geaendert = s != schluessel; schluessel = s; }
            // Setting the same key again, or clearing an already empty one, neither logs nor
            // raises Geaendert; the event is raised outside the lock.
            if (!geaendert) return;
            Protokoll.Schreibe(s != null ? "Lizenz: Pro" : "Lizenz: Basic");
            Action h = Geaendert; if (h != null) h();
        }
    }
}

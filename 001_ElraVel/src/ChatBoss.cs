/*
 * Runs one shared boss fight for the whole chat. Chat messages record who is active, and the count
 * of active chatters sets the boss's hit points when a fight starts. Chat commands and scored
 * alerts both lead into Treffer, which lowers the hit points, adds the damage to each person's
 * total and works out the phase. The fight ends on victory, by Beenden, or when the optional timer
 * runs out. Every change is reported through melden, which reads its state from Objekt. All static
 * state is read and written under one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace ElraVel
{
    // ------------------------------------------------------------------------ Boss
    // Der gemeinsame Boss. Viele Chatter erschlagen ihn mit +hit oder mit Geschenken. Ein Schlag macht
    // festen Schaden, und der Boss wächst mit der Zahl der aktiven Chatter.
    public static class ChatBoss
    {
        /// <summary>
        /// Guards every static field below. Notifications and Beenden are called only after it is
        /// released.
        /// </summary>
        private static readonly object sperre = new object();
        /// <summary>
        /// Keyed by "platform:lowercase name", holding the time of that person's last message in
        /// UTC.
        /// </summary>
        private static readonly Dictionary<string, DateTime> chatter = new Dictionary<string, DateTime>();
        /// <summary>
        /// Running damage per chatter key for the current fight, rounded to two decimals and
        /// cleared by Starten.
        /// </summary>
        private static readonly Dictionary<string, double> schaden = new Dictionary<string, double>();
        /// <summary>
        /// Last display name seen per key, so the rankings show a readable name instead of the key.
        /// </summary>
        private static readonly Dictionary<string, string> anzeigeName = new Dictionary<string, string>();
        private static bool laeuft;
        private static double hp, max;
        private static int phase = 1;
        private static string name, ergebnis, letzterName, letzteArt;
        private static double letzterSchaden;
        private static DateTimeOffset? endetUm;
        /// <summary>
        /// One-shot timer that ends the fight as "flucht" once the set number of minutes has
        /// passed.
        /// </summary>
        private static System.Threading.Timer ende;
        private static readonly Spiele.Buendel melden = new Spiele.Buendel("boss", Objekt, 250);

        /// <summary>Alle, die in den letzten zehn Minuten im Chat geschrieben haben.</summary>
        public static int AktiveChatter
        {
            get
            {
                var grenze = DateTime.UtcNow.AddMinutes(-10);
                lock (sperre) return chatter.Count(x => x.Value >= grenze);
            }
        }

        public static void Chat(Dictionary<string, object> d)
        {
            // Trimmed and lowercased, so "Alice " and "alice" count as one chatter.
            string nutzer = (Json.Str(d, "name") ?? "").Trim().ToLowerInvariant();
            if (nutzer.Length == 0) return;
            lock (sperre)
            {
                // A missing platform falls back to "test", matching the key format that Alert
                // builds.
                chatter[(Json.Str(d, "plattform") ?? "test") + ":" + nutzer] = DateTime.UtcNow;
                // Alte Einträge fliegen raus, sonst wächst die Liste ohne Ende.
                if (chatter.Count > 20000)
                    foreach (var k in chatter.Where(x => x.Value < DateTime.UtcNow.AddMinutes(-10)).Select(x => x.Key).ToList())
                        chatter.Remove(k);
            }
        }

        public static bool Laeuft { get { lock (sperre) return laeuft; } }

        public static string Starten()
        {
            // Defaults are used when no settings source is attached.
            var einst = Spiele.Einst != null ? Spiele.Einst().boss : new BossEinst();
            // Read before the lock is taken, because the property locks the same object itself.
            int anzahl = AktiveChatter;
            lock (sperre)
            {
                laeuft = true; ergebnis = null; phase = 1;
                letzterName = null; letzteArt = null; letzterSchaden = 0;
                // With basisHp 100, hpJeChatter 5 and 12 active chatters the boss gets 160 points.
                // The floor of 1 keeps the boss beatable even when the settings give zero or less.
                max = hp = Math.Max(1, einst.basisHp + einst.hpJeChatter * anzahl);
                name = einst.name;
                schaden.Clear(); anzeigeName.Clear();
                endetUm = einst.dauerMin > 0 ? DateTimeOffset.Now.AddMinutes(einst.dauerMin) : (DateTimeOffset?)null;
                // A restart stops the previous fight's timer before a new one replaces it.
                if (ende != null) ende.Dispose();
                // Due time is in milliseconds, and a period of -1 makes the timer fire only once.
                ende = einst.dauerMin > 0
                    ? new System.Threading.Timer(_ => DesignWahl.Sicher(() => Beenden("flucht")), null, einst.dauerMin * 60000, -1)
                    : null;
            }
            melden.Jetzt();
            return Sprache.T("Boss erscheint: {0} Lebenspunkte ({1} aktive Chatter)", max, anzahl);
        }

        public static string Beenden(string wie)
        {
            lock (sperre)
            {
                // A second call, for example the timer firing after a victory, only returns this
                // message.
                if (!laeuft) return Sprache.T("Kein Boss aktiv");
                laeuft = false; ergebnis = wie;
                if (ende != null) { ende.Dispose(); ende = null; }
            }
            melden.Jetzt();
            if (wie == "sieg")
            {
                // The top damage dealer is passed to StreamStory, or an empty string when the
                // ranking is empty.
                var top = Top(1);
                StreamStory.Merken("boss", top.Count > 0 ? (string)top[0]["name"] : "");
            }
            return wie == "sieg" ? Sprache.T("Boss besiegt!") : Sprache.T("Boss ist entkommen");
        }

        /// <summary>+hit, +angriff oder +attack: je ein Schlag.</summary>
        public static void Befehl(ChatBefehl b)
        {
            if (b.Befehl != "hit" && b.Befehl != "angriff" && b.Befehl != "attack") return;
            var einst = Spiele.Einst != null ? Spiele.Einst().boss : new BossEinst();
            // Each hit needs a running fight and Befehle.Erlaubt's approval for this key and the
            // hitSek setting.
            if (!Laeuft || !Befehle.Erlaubt("boss", b.Schluessel, einst.hitSek)) return;
            // Every chat hit deals exactly one point.
            Treffer(b.Schluessel, b.Name, 1, "chat");
        }

        /// <summary>Jedes wertige Geschenk hilft mit. Ob es ein Geschenk ist, ein Follow oder ein Raid,
        /// macht Unterstuetzung.Punkte; das Spiel rechnet es nur noch um.</summary>
        public static void Alert(Dictionary<string, object> a)
        {
            if (!Laeuft) return;
            var st = Spiele.Einst();
            // Support points are scaled by schadenJePunkt: 40 points at 0.5 deal 20 damage.
            double p = Unterstuetzung.Punkte(st.punkte, a) * st.boss.schadenJePunkt;
            string nutzer = Json.Str(a, "name") ?? "";
            // Alerts without a name or with zero or negative value are ignored.
            if (p > 0 && nutzer.Length > 0)
                Treffer((Json.Str(a, "plattform") ?? "test") + ":" + nutzer.ToLowerInvariant(), nutzer, p, "support");
        }

        /// <summary>Die eine Stelle, an die Schlag und Geschenk jemandem Schaden schreiben.</summary>
        public static void Treffer(string schluessel, string wer, double menge, string art)
        {
            bool wechsel, sieg = false;
            lock (sperre)
            {
                // Checked again under the lock, because the fight may have ended since the caller
                // checked Laeuft.
                if (!laeuft) return;
                // Damage is capped at the remaining points, so the totals never add up to more
                // than max: at 3 points left, a hit of 5 records 3.
                double d = Math.Min(hp, Math.Round(menge, 2));
                hp = Math.Round(hp - d, 2);
                double war; schaden.TryGetValue(schluessel, out war);
                schaden[schluessel] = Math.Round(war + d, 2);
                anzeigeName[schluessel] = wer;
                letzterName = wer; letzterSchaden = d; letzteArt = art;
                // Ein Drittel weg: Phase 2. Zwei Drittel weg: Phase 3.
                int neu = hp <= 0 ? 3 : hp > max * 2 / 3 ? 1 : hp > max / 3 ? 2 : 3;
                wechsel = neu != phase;
                phase = neu;
                sieg = hp <= 0;
            }
            // Phase changes and support hits are reported at once, while plain chat hits go
            // through melden.Spaeter.
            if (sieg) Beenden("sieg");
            else if (wechsel || art == "support") melden.Jetzt();
            else melden.Spaeter();
        }

        private static List<Dictionary<string, object>> Top(int n)
        {
            // Ties keep the dictionary's enumeration order, because the sort is stable.
            lock (sperre)
                return schaden.OrderByDescending(x => x.Value).Take(n)
                    .Select(x => new Dictionary<string, object>
                        { { "name", anzeigeName[x.Key] }, { "schaden", x.Value } }).ToList();
        }

        public static Dictionary<string, object> Objekt()
        {
            // Taken before this lock, so the ranking can come from a slightly earlier moment than
            // the other fields.
            var top = Top(3);
            // "letzter" stays null until the first hit of a fight.
            lock (sperre)
                return new Dictionary<string, object>
                {
                    { "laeuft", laeuft }, { "name", name ?? "" }, { "hp", Math.Max(0, hp) }, { "max", max },
                    { "phase", phase }, { "ergebnis", ergebnis },
                    { "endetUm", endetUm.HasValue ? (object)Json.Zeit(endetUm.Value) : null },
                    { "jetzt", Json.Zeit(DateTimeOffset.Now) },
                    { "top", top.Cast<object>().ToList() },
                    { "letzter", letzterName == null ? null : (object)new Dictionary<string, object>
                        { { "name", letzterName }, { "schaden", letzterSchaden }, { "art", letzteArt } } }
                };
        }

        /// <summary>Die verbliebenen Lebenspunkte des Bosses.</summary>
        public static double Hp { get { lock (sperre) return hp; } }
    }
}

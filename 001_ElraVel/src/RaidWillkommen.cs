/*
 * Sends a delayed welcome card for an incoming raid, with the raider's name, the viewer count and
 * up to four facts about the running stream. Raid decides whether and when to send. Objekt builds
 * the payload, and Fakten gathers the facts from the session, goals, quests, the leaderboard and a
 * cached Twitch channel lookup in Spiel. Settings come from the Einst delegate, which must be set
 * before Raid does anything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ElraVel
{
    // Laeuft erst, wenn der Dank vorbei ist: zwei Schriftzuege gleichzeitig
    // im selben Bereich waeren nur unleserlicher.

    public static class RaidWillkommen
    {
        public static Func<Einstellungen> Einst;

        /// <summary>
        /// The cached game name and the time of its last lookup; both are read and written only
        /// under the lock on the class type.
        /// </summary>
        static string spiel;
        static DateTime spielZeit;

        public static void Raid(Dictionary<string, object> alert)
        {
            if (!Lizenz.Premium || Einst == null) return;
            // Test and replayed alerts never produce a welcome.
            if (Json.Hole(alert, "test") as bool? == true || Json.Hole(alert, "wiederholung") as bool? == true) return;

            Einstellungen e = Einst();
            if (!e.shoutout.willkommen) return;

            string name = Json.Str(alert, "name") ?? "";
            double? m = Json.Zahl(Json.Hole(alert, "menge"));
            // A missing or non-numeric amount counts as zero viewers.
            double zuschauer = m ?? 0;

            // Laeuft der Shoutout mit, wartet das Willkommen auch auf ihn.

            bool so = e.shoutout.aktiv && Json.Str(alert, "plattform") == "twitch"
                   && zuschauer >= e.shoutout.mindestRaider;

            // The wait covers the raid alert plus one second, and, when the shoutout card will
            // also run, its duration plus one second; for example, a 5 s alert and a 10 s shoutout
            // give (5 + 1 + 11) × 1000 = 17000 ms.
            int warte = (e.alerts.dauerSek + 1 + (so ? e.shoutout.dauerSek + 1 : 0)) * 1000;

            // Raid returns at once, and the payload, including its facts, is built only when the
            // continuation fires.
            System.Threading.Tasks.Task.Delay(warte).ContinueWith(t =>
                ElraVel.DesignWahl.Sicher(() => Zentrale.Senden("willkommen", Objekt(name, zuschauer))));
        }

        public static Dictionary<string, object> Objekt(string raider, double zuschauer)
        {
            // Without a settings delegate the defaults are used, so Objekt also works when called
            // directly.
            Einstellungen e = Einst != null ? Einst() : new Einstellungen();
            return new Dictionary<string, object>
            {
                { "raider", Ereignis.Saeubern(raider ?? "", 40) },
                { "zuschauer", zuschauer },
                { "fakten", Fakten(e) },
                // Mindestens acht Sekunden sind es, sonst liest kaum jemand mit.
                { "dauer", Math.Max(8, e.shoutout.dauerSek) }
            };
        }

        // Bis zu vier Fakten aus dem, was der Stream schon hergibt.

        public static List<Dictionary<string, object>> Fakten(Einstellungen e)
        {
            var liste = new List<Dictionary<string, object>>();
            Sitzung sitzung = Zentrale.Sitzung;

            // Runtime in whole minutes, at least one: 20 seconds round to 0 and are raised to 1.
            if (sitzung.Start != null)
                liste.Add(new Dictionary<string, object>
                    { { "art", "laufzeit" }, { "minuten", Math.Max(1, Math.Round((DateTimeOffset.Now - sitzung.Start.Value).TotalMinutes)) } });

            string spiel = Spiel();
            if (!string.IsNullOrEmpty(spiel))
                liste.Add(new Dictionary<string, object> { { "art", "spiel" }, { "name", spiel } });

            // Takes the first goal not yet reached: goals of kind eigene compare only their start
            // value, and all others add the session total for their kind and currency.
            var ziel = e.ziele.Select(z => new { z, stand =
                        z.art == "eigene" ? z.startwert : z.startwert + sitzung.Summe(z.art, z.waehrung) })
                              .FirstOrDefault(x => x.stand < x.z.zielwert);
            // A quest is only considered when no open goal exists, so a goal fact and a quest fact
            // never appear together.
            if (ziel != null)
                liste.Add(new Dictionary<string, object>
                    { { "art", "ziel" }, { "titel", ziel.z.titel }, { "stand", ziel.stand }, { "ziel", ziel.z.zielwert },
                      { "waehrung", ziel.z.art == "spenden" ? ziel.z.waehrung : null } });
            else if (e.quests.aktiv)
            {
                var quest = (IEnumerable)Quests.Objekt()["liste"];
                // A quest counts only when both flags are explicitly false; non-boolean values
                // skip it.
                var offen = quest.OfType<Dictionary<string, object>>().FirstOrDefault(x => x["erledigt"] as bool? == false && x["gesperrt"] as bool? == false);
                if (offen != null)
                    liste.Add(new Dictionary<string, object> { { "art", "quest" }, { "titel", offen["titel"] }, { "stand", offen["stand"] }, { "ziel", offen["ziel"] } });
            }

            // The session leader by count is the first entry of a one-entry ranking.
            var spitze = ((IEnumerable)Bestenliste.Rangliste("sitzung", "anzahl", "EUR", 1)["eintraege"]).OfType<Dictionary<string, object>>().FirstOrDefault();
            if (spitze != null) liste.Add(new Dictionary<string, object> { { "art", "top" }, { "name", spitze["name"] } });

            double follower = sitzung.Summe("follower", null), subs = sitzung.Summe("subs", null);
            if (follower + subs > 0) liste.Add(new Dictionary<string, object> { { "art", "neu" }, { "follower", follower }, { "subs", subs } });

            // Facts are added in priority order, so when all five are present the new-follower
            // fact is the one dropped.
            return liste.Take(4).ToList();
        }

        // Das eigene Spiel ueber Helix, fuenf Minuten zwischengespeichert.

        static string Spiel()
        {
            TwitchKonto k = TwitchKonto.Konto;
            // Without an available, signed-in Twitch account there is no game, and the cache is
            // left untouched.
            if (!TwitchKonto.Verfuegbar || !k.Angemeldet) return null;

            lock (typeof(RaidWillkommen))
            {
                // The timestamp is renewed before the request, so parallel callers within five
                // minutes return the cached value instead of asking again; the first call passes
                // because the default time lies far in the past.
                if ((DateTime.UtcNow - spielZeit).TotalMinutes < 5) return spiel;
                spielZeit = DateTime.UtcNow;
            }

            // On an exception the cached value stays as it was while the timestamp is already
            // renewed, so this call returns null but later calls return the previous game for five
            // minutes.
            try
            {
                var antwort = k.Helix(System.Net.Http.HttpMethod.Get,
                    "/channels?broadcaster_id=" + k.BenutzerId).Result;
                var daten = Json.Hole(antwort.Value, "data") as IEnumerable ?? new object[0];
                var eins  = daten.OfType<Dictionary<string, object>>().FirstOrDefault();
                // A status other than 200 or an empty data list stores null, which then stays
                // cached for five minutes.
                string wert = antwort.Key == 200 && eins != null
                    ? Ereignis.Saeubern(Json.Str(eins, "game_name") ?? "", 60) : null;

                lock (typeof(RaidWillkommen))
                    spiel = wert;

                return wert;
            }
            catch (Exception) { return null; }
        }
    }
}

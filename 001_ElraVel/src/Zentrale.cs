using System;
using System.Collections.Generic;

namespace ElraVel
{
    /// <summary>
    /// Die Zentrale des Studios – ein einziger Ort, den alles nutzt, wenn neue
    /// Inhalte ins Overlay müssen.
    ///
    /// <see cref="Senden"/> nimmt ein Ereignis von woher auch immer an: es wird in
    /// den anderen Programm-Bereichen verbucht (Sitzung, Hype, Quests …) und
    /// erscheint im Overlay und in den Ansichten im Programm.
    /// </summary>
    public static class Zentrale
    {
        public static Webserver Server;

        /// <summary>
        /// Wird auf jedes ausgelieferte Ereignis aufgerufen – die Brücke zu den
        /// Ansichten im Programm, die im selben Prozess liegen.
        /// </summary>
        public static event Action<string, Dictionary<string, object>> Gesendet;

        /// <summary>Liefert ein Ereignis an alles Angeschlossene aus.</summary>
        public static void Senden(string typ, Dictionary<string, object> daten)
        {
            // A replayed alert is recognised only when "wiederholung" is a real bool true; any
            // other value counts as a fresh alert.
            bool wiederholung = typ == "alert" && Json.Hole(daten, "wiederholung") is bool w && w;

            // Replays skip game tracking so a repeated alert is never counted a second time.
            if (!wiederholung)
            {
                Spiele.Beobachten(typ, daten);
            }
            if (typ == "chat")
            {
                Hype.Chat();
                Impulse.ChatGesehen();
                // Test chat messages still drive hype and impulses but never reach session stats,
                // commands, tug-of-war, quests or legacy counters.
                if ((Json.Hole(daten, "test") as bool?) != true)
                {
                    Sitzung.Chat();
                    Shoutout.Chat(daten);
                    Befehle.Verarbeiten(daten);
                    Tauziehen.Chat(daten);
                    Quests.Chat();
                    Legacy.Chat(daten);
                }
            }
            else if (typ == "alert" && !wiederholung)
            {
                Hype.Alert(daten);
                Sitzung.Merken(daten);
                Bestenliste.Merken(daten);
                Subathon.Alert(daten);
                Tauziehen.Alert(daten);
                StreamLevel.Alert(daten);
                Quests.Alert(daten);
                Legacy.Alert(daten);

                // Übernimmt die Sprachausgabe den Alert, liefert sie ihn selbst aus,
                // sobald sie bereit ist.
                if (Sprachausgabe.Vorbereiten(daten, () => Ausliefern(typ, daten, false)))
                    return;
            }

            // Replays and non-alert events go straight out; fresh alerts reach this line only when
            // speech output did not take them over.
            Ausliefern(typ, daten, wiederholung);
        }

        private static void Ausliefern(string typ, Dictionary<string, object> daten, bool wiederholung)
        {
            // Fresh alerts go through AlertRegie, which shows them via AlertZeigen; everything
            // else is distributed directly.
            if (typ == "alert" && !wiederholung)
            {
                AlertRegie.Annehmen(daten, AlertZeigen);
            }
            else
            {
                Verteilen(typ, daten);
            }

            // The steps below only run once per fresh alert, never for replays or other event
            // types.
            if (typ != "alert" || wiederholung)
                return;

            // The session object is pushed after the alert so the overlay shows counters that
            // already include it.
            Server?.Verteilen("sitzung", Sitzung.Objekt());

            Aktionen.Pruefen(daten);

            if (Json.Str(daten, "art") == "raid")
            {
                Shoutout.Raid(daten);
                StreamWache.Raid(daten);
                RaidWillkommen.Raid(daten);
            }
        }

        /// <summary>Reicht ein Ereignis an Overlay, Webseite und die Ansichten im Programm weiter.</summary>
        private static void Verteilen(string typ, Dictionary<string, object> daten)
        {
            Server?.Verteilen(typ, daten);

            // Copying the event to a local avoids a race with handlers being removed between the
            // null check and the call.
            var empfaenger = Gesendet;
            if (empfaenger != null)
            {
                // A failing view must not stop delivery; its exception is swallowed here.
                try { empfaenger(typ, daten); } catch { }
            }
        }

        /// <summary>Zeigt einen schon eigens behandelten Alert ans Overlay (als ginge er durch <see cref="Senden"/>).</summary>
        private static void AlertZeigen(Dictionary<string, object> daten)
        {
            Verteilen("alert", daten);
            AlertSteuerung.Merken(daten);   // damit die Vorschau ihn nachzeichnen kann
        }

        public static readonly Hype Hype = new Hype();

        public static readonly Sitzung Sitzung = new Sitzung();
    }
}

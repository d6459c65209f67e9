/*
 * Tracks the OBS program scene and applies per-scene ghost rules that decide whether alerts are
 * held and the HUD goes quiet. Starten does nothing until Obs yields a service; it then subscribes
 * to scene changes and reads the current scene. Each scene change and each Starten call runs
 * Anwenden, which sends the quiet flag only when it changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElraVel
{
    /// <summary>GhostHud: das HUD nimmt in freien Szenen zurück, ohne ganz auszugehen.</summary>
    public static class GhostHud
    {
        private static readonly object sperre = new object();
        public static Func<Einstellungen> Einst;
        public static Func<ObsDienst> Obs;
        private static string szene;
        private static bool ruhig;
        private static bool angebunden;

        public static void Starten()
        {
            ObsDienst obs = Obs != null ? Obs() : null;
            if (obs == null) return;
            lock (sperre)
            {
                // Guards against attaching the handler twice when Starten runs again.
                if (!angebunden)
                {
                    angebunden = true;
                    obs.SzeneGewechselt += SzeneGewechselt;
                }
                szene = obs.ProgrammSzene;
            }
            Anwenden();
        }

        private static void SzeneGewechselt(string name)
        {
            lock (sperre) { szene = name; }
            Anwenden();
        }

        public static GhostRegel Regel(GhostEinst g, string name)
        {
            if (g == null || g.szenen == null || name == null) return null;
            // With several rules for the same scene, the first one wins.
            return g.szenen.FirstOrDefault(r => r.szene == name);
        }

        public static void Anwenden()
        {
            Einstellungen e = Einst != null ? Einst() : null;
            string jetzt;
            lock (sperre) { jetzt = szene; }
            // Without active ghost settings or Premium the rule is null, so hold and quiet both
            // turn off.
            GhostRegel r = (e != null && e.ghost.aktiv && Lizenz.Premium) ? Regel(e.ghost, jetzt) : null;
            AlertSteuerung.HaltenSetzen(r != null && r.halten);
            bool ru = r != null && r.ruhig;
            bool geaendert;
            // Compare and store under one lock, so only a real change is sent.
            lock (sperre) { geaendert = ru != ruhig; ruhig = ru; }
            if (geaendert) Zentrale.Senden("ghost", Objekt());
        }

        public static Dictionary<string, object> Objekt()
        {
            lock (sperre) { return new Dictionary<string, object> { { "ruhig", ruhig } }; }
        }
        /// <summary>Zur Anzeige im Tresor.</summary>
        public static string Szene { get { lock (sperre) return szene; } }
        public static bool Ruhig { get { lock (sperre) return ruhig; } }
    }
}

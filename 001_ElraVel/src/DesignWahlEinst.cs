using System.Collections.Generic;

namespace ElraVel
{
    // Einstellungen für die Wahl des Overlay-Designs.
    public class DesignWahlEinst
    {
        /// <summary>
        /// These are the design variants offered to viewers for the vote.
        /// </summary>
        public List<string> varianten = new List<string> { "synthwave", "arcade", "sakura" };
        public int sek = 60;
    }
}

namespace ElraVel
{
    /// <summary>Einstellungen der Zeitkapsel.</summary>
    public class ZeitkapselEinst
    {
        /// <summary>
        /// The capsule stays off until it is switched on.
        /// </summary>
        public bool aktiv = false;
        public string oeffnenAm = "";
        public string kanalpunkteTitel = ""; // der Titel der Einlösung
        /// <summary>
        /// Default limit for a message's length, in characters.
        /// </summary>
        public int maxZeichen = 200;
        public string gesperrt = "";
    }
}

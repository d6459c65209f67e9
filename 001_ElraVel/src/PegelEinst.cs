/*
 * Plain settings holder with an on-flag, a source string that starts empty, and a sensitivity that
 * starts at 2.
 */
namespace ElraVel
{
    /// <summary>Pegel-Einstellungen.</summary>
    public class PegelEinst
    {
        public bool aktiv;
        public string quelle = "";
        public int empfindlichkeit = 2;
    }
}

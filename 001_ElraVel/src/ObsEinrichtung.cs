using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Ktx = System.Collections.Generic.Dictionary<string, object>;

namespace ElraVel
{
    // Bedienung
    #region ObsBedienung
    /// <summary>
    /// Was die Einrichtung in OBS ändern würde.
    /// </summary>
    public class ObsEinrichtung
    {
        /// <summary>Keine Änderung nötig.</summary>
        public bool NichtsZuTun
        {
            // Only entries in Aenderungen count as work to do. Hinweise alone leave NichtsZuTun
            // true.
            get { return Aenderungen.Count == 0; }
        }

        /// <summary>Der Name, unter dem die Quelle in OBS vorgefunden wurde, sonst der geplante.</summary>
        public string QuelleName(ObsQuelle q)
        {
            string n;
            // Setup should use the name OBS actually has, which may be the other language's
            // spelling, so it does not create a duplicate.
            return quellenNamen.TryGetValue(q, out n) ? n : q.Name;
        }

        public readonly List<string> Aenderungen = new List<string>();
        public readonly List<string> Hinweise = new List<string>();
        internal readonly List<string> neueSzenen = new List<string>();
        internal readonly HashSet<string> vorhandeneQuellen = new HashSet<string>();
        internal readonly HashSet<string> gesperrteQuellen = new HashSet<string>();
        internal readonly List<KeyValuePair<string, ObsQuelle>> neueElemente = new List<KeyValuePair<string, ObsQuelle>>();
        internal readonly List<ObsQuelle> aktualisieren = new List<ObsQuelle>();
        internal readonly Dictionary<ObsQuelle, string> quellenNamen = new Dictionary<ObsQuelle, string>();
        /// <summary>
        /// These default to 1920 x 1080, the same size the browser sources and scene item bounds
        /// are planned with.
        /// </summary>
        internal int breite = 1920, hoehe = 1080;
    }
    #endregion
}

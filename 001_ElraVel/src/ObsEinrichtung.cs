using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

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
        /// <summary>Die Verbindung und die Overlay-Adresse, mit denen geplant wurde.</summary>
        internal ObsVerbindung obs;
        internal string basis;

        /// <summary>
        /// Führt den Plan in OBS aus: Szenen anlegen, Quellen aktualisieren, Browserquellen anlegen
        /// oder gemeinsame einfügen, jedes neue Element wie in der exportierten Sammlung auf die
        /// ganze Leinwand gelegt. Liefert den Text für die Meldung.
        /// </summary>
        public async Task<string> Anwenden()
        {
            int n = 0;
            foreach (string szene in neueSzenen)
            {
                await obs.Anfrage("CreateScene", new Dictionary<string, object> { { "sceneName", szene } });
                n++;
            }
            foreach (ObsQuelle q in aktualisieren)
            {
                await obs.Anfrage("SetInputSettings", new Dictionary<string, object> { { "inputName", QuelleName(q) }, { "inputSettings", Streamlabs.Einstellungen(q, basis, breite, hoehe) }, { "overlay", true } });
                n++;
            }
            foreach (KeyValuePair<string, ObsQuelle> p in neueElemente)
            {
                string name = QuelleName(p.Value);
                // The first scene that needs a missing source creates it; later scenes add the same
                // source as another item.
                Dictionary<string, object> antwort = vorhandeneQuellen.Contains(name)
                    ? await obs.Anfrage("CreateSceneItem", new Dictionary<string, object> { { "sceneName", p.Key }, { "sourceName", name } })
                    : await obs.Anfrage("CreateInput", new Dictionary<string, object> { { "sceneName", p.Key }, { "inputName", name }, { "inputKind", ObsPlan.BrowserArt }, { "inputSettings", Streamlabs.Einstellungen(p.Value, basis, breite, hoehe) } });
                vorhandeneQuellen.Add(name);
                await obs.Anfrage("SetSceneItemTransform", new Dictionary<string, object>
                {
                    { "sceneName", p.Key }, { "sceneItemId", (int)(Json.Zahl(Json.Hole(antwort, "sceneItemId")) ?? 0) },
                    { "sceneItemTransform", new Dictionary<string, object>
                        {
                            { "positionX", 0 }, { "positionY", 0 }, { "alignment", 5 }, { "boundsType", "OBS_BOUNDS_SCALE_INNER" },
                            { "boundsAlignment", 0 }, { "boundsWidth", breite }, { "boundsHeight", hoehe }
                        } }
                });
                n++;
            }
            return n == 0 ? Sprache.T("Alles war schon eingerichtet.")
                 : n == 1 ? Sprache.T("1 Änderung in OBS übernommen.")
                 : Sprache.T("{0} Änderungen in OBS übernommen.", n);
        }
    }
    #endregion
}

using System.Collections.Generic;

namespace ElraVel
{
    /// <summary>
    /// Ein Eintrag aus gemeinsam/texte.json: der deutsche Text (Schlüssel der eigenen Texte), die
    /// Übersetzungen und die Seiten, auf denen er vorkommt.
    /// </summary>
    public class KatalogText
    {
        public string De = "", En = "";
        public string[] Orte = new string[0];
        // Weitere Sprachen (es, pt, fr) nach Sprachkürzel.
        public readonly Dictionary<string, string> Weitere = new Dictionary<string, string>();

        /// <summary>
        /// Der Text in der Sprache der Oberfläche. Fehlt er dort, gilt wie bei Sprache das
        /// Englische, sonst der deutsche Text.
        /// </summary>
        public string Anzeige
        {
            get
            {
                string text;
                if (Sprache.Aktuell == "de") return De;
                if (Weitere.TryGetValue(Sprache.Aktuell, out text) && !string.IsNullOrEmpty(text)) return text;
                return string.IsNullOrEmpty(En) ? De : En;
            }
        }
    }
}

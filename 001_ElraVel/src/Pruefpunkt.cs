/*
 * Holds an id, a level, a title, a text and an action as public fields.
 */
namespace ElraVel
{
    public class Pruefpunkt
    {
        public string Id, Stufe, Titel, Text;
        public Pruefpunkt(string id, string stufe, string titel, string text)
        {
            Id = id; Stufe = stufe; Titel = titel; Text = text;
        }
        public string Aktion;

    }
}

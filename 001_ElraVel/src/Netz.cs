using System.Net.Http;

namespace ElraVel
{
    /// <summary>
    /// Ein HttpClient für den ganzen Prozess – viele eigene Clients würden je eigene
    /// Verbindungen offen halten. Zeitgrenzen und Kopfzeilen setzt jeder Aufrufer selbst
    /// an seiner Anfrage, nie am geteilten Client.
    /// </summary>
    public static class Netz
    {
        private static readonly HttpClient client = new HttpClient();

        public static HttpClient Client() { return client; }
    }
}

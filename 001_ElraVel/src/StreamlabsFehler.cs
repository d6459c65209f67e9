using System;

namespace ElraVel
{
    // Fehler, die Streamlabs in ihrer Antwort selbst meldet.
    public class StreamlabsFehler : Exception
    {
        /// <summary>
        /// Carries only the message text the service sent, with no code or inner exception.
        /// </summary>
        public StreamlabsFehler(string meldung) : base(meldung) { }
    }
}

using System;

namespace ElraVel
{
    /// <summary>
    /// Ausnahme für Fehler am OBS-Anschluss. Neben der Meldung trägt sie einen Fehlercode.
    /// </summary>
    public class ObsFehler : Exception
    {
        /// <summary>
        /// Negative codes mark failures on this side of the connection; positive ones are answers
        /// from the broadcast software.
        /// </summary>
        public const int NichtVerbunden = -1;
        public const int Zeitueberschreitung = -2;
        public const int ResourceNotFound = 600;           // angefragtes Element existiert nicht
        public const int ResourceAlreadyExists = 601;      // Element mit diesem Namen existiert bereits

        /// <summary>
        /// Callers compare this against the constants above to handle each failure separately.
        /// </summary>
        public readonly int Code;

        public ObsFehler(int code, string meldung) : base(meldung)
        {
            Code = code;
        }
    }
}

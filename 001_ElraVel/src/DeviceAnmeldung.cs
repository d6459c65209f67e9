/*
 * Holds a device sign-in's codes, verification URI, error text, interval and UTC expiry.
 */
using System;

namespace ElraVel
{
    public class DeviceAnmeldung
    {
        public string DeviceCode;
        public string UserCode;
        public string VerificationUri;
        public string Fehler;
        public int Intervall;
        public DateTime AblaufUtc;
    }
}

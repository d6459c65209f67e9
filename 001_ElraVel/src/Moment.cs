/*
 * Settings for capturing moments, plus the record for a single moment: its time, source, person,
 * marker, replay, stream second and session.
 */
namespace ElraVel
{
    public class MomentEinst
    {
        public bool chat = true;
        public bool marker = true;
        public bool replay = true;
        public int chatAnzahl = 3;
        public int chatSek = 30;
        public int sperreSek = 60;
    }

    public class Moment
    {
        public string zeit;
        public string quelle;
        public string wer;
        public string marker;
        public string replay;
        public double streamSek;
        public string sitzung;
    }
}

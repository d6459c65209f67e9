/*
 * Per-platform connection settings grouped in one container. Only Twitch starts enabled, and every
 * nested settings object is created up front, so none of them is null.
 */
namespace ElraVel
{
    public class Plattformen
    {
        public TwitchEinst twitch = new TwitchEinst();
        public YouTubeEinst youtube = new YouTubeEinst();
        public KickEinst kick = new KickEinst();
        public TikTokEinst tiktok = new TikTokEinst();
    }

    public class TwitchEinst
    {
        public bool aktiv = true;
        public string kanal = "";
    }

    public class YouTubeEinst
    {
        public bool aktiv;
        public string apiSchluessel = "";
        public string videoId = "";
    }

    public class KickEinst
    {
        public bool aktiv;
        public string kanal = "";
        public string chatroomId = "";
    }

    public class TikTokEinst
    {
        public bool aktiv;
        public bool direkt;
        public string hinweis = "über Streamer.bot / TikFinity an POST /ereignis";
        /// <summary>
        /// Local WebSocket address used by default. With likeSchritt at 1000, likes are counted in
        /// steps of a thousand.
        /// </summary>
        public string adresse = "ws://localhost:21213/";
        public int likeSchritt = 1000;
        public bool rohProtokoll = true;
    }
}

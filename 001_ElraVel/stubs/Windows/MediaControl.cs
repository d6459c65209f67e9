// Stand-in for Windows.Media.Control, the Windows media session API through which
// Musik.cs reads what a player is playing. Outside Windows no player reports a
// session: the manager finds no current session.
using System;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Media.Control
{
    public sealed class GlobalSystemMediaTransportControlsSessionManager
    {
        private GlobalSystemMediaTransportControlsSessionManager() { }

        public static IAsyncOperation<GlobalSystemMediaTransportControlsSessionManager> RequestAsync()
        {
            return new Erledigt<GlobalSystemMediaTransportControlsSessionManager>(new GlobalSystemMediaTransportControlsSessionManager());
        }

        public GlobalSystemMediaTransportControlsSession GetCurrentSession() { return null; }
    }

    public sealed class GlobalSystemMediaTransportControlsSession
    {
        private GlobalSystemMediaTransportControlsSession() { }
        public string SourceAppUserModelId { get; private set; }
        public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo() { return null; }
        public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties() { return null; }
        public IAsyncOperation<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync()
        {
            return new Erledigt<GlobalSystemMediaTransportControlsSessionMediaProperties>(null);
        }
    }

    public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Closed, Opened, Changing, Stopped, Playing, Paused }

    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackInfo
    {
        public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; private set; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionMediaProperties
    {
        public string Title { get; private set; }
        public string Artist { get; private set; }
        public string AlbumArtist { get; private set; }
        public string AlbumTitle { get; private set; }
        public IRandomAccessStreamReference Thumbnail { get; private set; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionTimelineProperties
    {
        public TimeSpan Position { get; private set; }
        public TimeSpan StartTime { get; private set; }
        public TimeSpan EndTime { get; private set; }
        public DateTimeOffset LastUpdatedTime { get; private set; }
    }
}

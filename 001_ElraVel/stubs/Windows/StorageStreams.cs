// Stand-in for Windows.Storage.Streams, the Windows Runtime streams in which the
// media session hands out a cover picture (Musik.cs). The media session stand-in
// has no session, so no stream is ever opened here.
using System;
using Windows.Foundation;

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStreamWithContentType : IDisposable
    {
        ulong Size { get; }
        string ContentType { get; }
    }

    public interface IRandomAccessStreamReference
    {
        IAsyncOperation<IRandomAccessStreamWithContentType> OpenReadAsync();
    }

    public sealed class DataReader
    {
        private readonly IRandomAccessStreamWithContentType quelle;
        public DataReader(IRandomAccessStreamWithContentType quelle) { this.quelle = quelle; }
        public IAsyncOperation<uint> LoadAsync(uint anzahl) { return new Erledigt<uint>(0); }
        public void ReadBytes(byte[] ziel) { }
    }
}

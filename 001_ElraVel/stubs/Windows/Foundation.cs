// Stand-in for the Windows Runtime's async types (Windows.Foundation), which the
// WinRT media session and speech APIs return. Not a host API of this program: every
// operation handed out here has already completed.
using System;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started, Completed, Canceled, Error }

    public interface IAsyncInfo
    {
        AsyncStatus Status { get; }
        Exception ErrorCode { get; }
        void Cancel();
    }

    public interface IAsyncOperation<T> : IAsyncInfo
    {
        T GetResults();
    }

    public interface IAsyncAction : IAsyncInfo
    {
        void GetResults();
    }

    /// <summary>An operation that completed at once with its result.</summary>
    internal sealed class Erledigt<T> : IAsyncOperation<T>, IAsyncAction
    {
        private readonly T ergebnis;
        public Erledigt(T ergebnis) { this.ergebnis = ergebnis; }
        public AsyncStatus Status { get { return AsyncStatus.Completed; } }
        public Exception ErrorCode { get { return null; } }
        public void Cancel() { }
        public T GetResults() { return ergebnis; }
        void IAsyncAction.GetResults() { }
    }
}

// Named in using directives only (Quests.cs); nothing of it is called.
namespace Windows.Foundation.Collections { }

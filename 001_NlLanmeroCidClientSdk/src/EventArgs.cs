/*
 * Event data for a cancelled data-entries request, giving the session and a reason.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public delegate void DataEntriesCancelledEventHandler(object sender, DataEntriesRetrieveCancelledEventArgs eventArgs);

    public class DataEntriesRetrieveCancelledEventArgs : EventArgs
    {
        public DataEntriesRetrieveCancelledEventArgs(Guid sessionId, DataEntriesRetrieveCancelledReason reason)
        {
            SessionId = sessionId;
            Reason = reason;
        }

        public Guid SessionId { get; }

        public DataEntriesRetrieveCancelledReason Reason { get; }
    }

    /// <summary>
    /// TimedOut is 0 and Unsupported is 1; SessionNotOpen is pinned to 3, so 2 has no name and
    /// Error follows as 4.
    /// </summary>
    public enum DataEntriesRetrieveCancelledReason
    {
        TimedOut,
        Unsupported,
        SessionNotOpen = 3,
        Error
    }
}

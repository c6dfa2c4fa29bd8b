using System;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public delegate void DataEntryCancelledEventHandler(object sender, DataEntryRetrieveCancelledEventArgs eventArgs);

    /// <summary>
    /// Raised when a single data entry cannot be retrieved; DataEntryId names the entry that was
    /// asked for.
    /// </summary>
    public class DataEntryRetrieveCancelledEventArgs : EventArgs
    {
        public Guid SessionId { get; set; }

        public Guid DataEntryId { get; set; }

        public DataEntryRetrieveCancelledReason Reason { get; set; }

        public DataEntryRetrieveCancelledEventArgs(Guid sessionId, Guid dataEntryId, DataEntryRetrieveCancelledReason reason)
        {
            SessionId = sessionId;
            DataEntryId = dataEntryId;
            Reason = reason;
        }
    }

    /// <summary>
    /// Unlike the list reason enum, these members are numbered 0 to 5 with no gap, so equal names
    /// do not have equal values.
    /// </summary>
    public enum DataEntryRetrieveCancelledReason
    {
        TimedOut,
        Unsupported,
        IncorrectProfile,
        SessionNotOpen,
        Error,
        IncorrectData
    }
}

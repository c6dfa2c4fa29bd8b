/*
 * Event data for one data entry retrieved within a session, carrying the session id, the
 * invocation id and the entry, all fixed at construction as get-only properties.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    internal delegate void DataEntryRetrievedEventHandler(object sender, DataEntryRetrievedEventArgs eventArgs);

    internal class DataEntryRetrievedEventArgs : EventArgs
    {
        public DataEntryRetrievedEventArgs(Guid sessionId, Guid invocationId, DataEntry entry)
        {
            SessionId = sessionId;
            InvocationId = invocationId;
            Entry = entry;
        }

        public Guid SessionId { get; }

        public Guid InvocationId { get; }

        public DataEntry Entry { get; }
    }
}

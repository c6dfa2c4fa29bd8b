/*
 * Event data for one fetched data entry, tied only to the invocation; unlike
 * DataEntryRetrievedEventArgs, it carries no session id.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    internal delegate void DataEntryFetchedEventHandler(object sender, DataEntryFetchedEventArgs eventArgs);

    internal class DataEntryFetchedEventArgs : EventArgs
    {
        public DataEntryFetchedEventArgs(Guid invocationId, DataEntry entry)
        {
            InvocationId = invocationId;
            Entry = entry;
        }

        public Guid InvocationId { get; }

        public DataEntry Entry { get; }
    }
}

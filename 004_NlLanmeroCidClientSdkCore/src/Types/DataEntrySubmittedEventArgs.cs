/*
 * Event data for a submitted data entry, holding two Guids, the invocation id and an Id, both set
 * once in the constructor.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    internal delegate void DataEntrySubmittedEventHandler(object sender, DataEntrySubmittedEventArgs eventArgs);

    internal class DataEntrySubmittedEventArgs : EventArgs
    {
        public DataEntrySubmittedEventArgs(Guid invocationId, Guid id)
        {
            InvocationId = invocationId;
            Id = id;
        }

        public Guid InvocationId { get; }

        public Guid Id { get; }
    }
}

/*
 * Event data for a received data entry, pairing the entry with its attribute map and the
 * invocation ID.
 */
using System;
using System.Collections.Generic;
using Nl.Lanmero.Cid.Client.Sdk.Options;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public delegate void DataEntryReceivedEventHandler(object sender, DataEntryReceivedEventArgs eventArgs);

    /// <summary>
    /// Unlike most event data here, it does not derive from EventArgs; every property is read-only
    /// and set once in the constructor.
    /// </summary>
    public class DataEntryReceivedEventArgs
    {
        public Guid InvocationId { get; }

        public DataEntry Entry { get; }

        public Dictionary<string, string> Attributes { get; }

        public DataEntryReceivedEventArgs(Guid invocationId, DataEntry entry, Dictionary<string, string> attributes)
        {
            InvocationId = invocationId;
            Entry = entry;
            Attributes = attributes;
        }
    }
}

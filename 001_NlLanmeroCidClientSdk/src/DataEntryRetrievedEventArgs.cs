/*
 * Event data for one retrieved data entry: the session, invocation and entry IDs, the signed data
 * bag and an attribute map.
 */
using System;
using System.Collections.Generic;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public delegate void DataEntryRetrievedEventHandler(object sender, DataEntryRetrievedEventArgs eventArgs);

    public class DataEntryRetrievedEventArgs : EventArgs
    {
        public Guid SessionId { get; set; }

        public Guid InvocationId { get; set; }

        public Guid DataEntryId { get; set; }

        public SignedDataBag SignedBag { get; set; }

        public Dictionary<string, string> Attributes { get; set; }

        /// <summary>
        /// Stores the bag and the attribute map by reference, so a handler sees the same objects
        /// the raiser holds; all properties stay settable afterwards.
        /// </summary>
        public DataEntryRetrievedEventArgs(Guid sessionId, Guid invocationId, Guid dataEntryId, SignedDataBag signedBag, Dictionary<string, string> attributes)
        {
            SessionId = sessionId;
            InvocationId = invocationId;
            DataEntryId = dataEntryId;
            SignedBag = signedBag;
            Attributes = attributes;
        }
    }
}

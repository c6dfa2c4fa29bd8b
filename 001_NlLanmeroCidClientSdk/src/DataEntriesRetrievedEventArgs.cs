/*
 * Carries the result of a data-entries request: the session, a map from each entry ID to a
 * DateTime, and an invocation ID.
 */
using System;
using System.Collections.Generic;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public delegate void DataEntriesRetrivedEventHandler(object sender, DataEntriesRetrievedEventArgs eventArgs);

    public class DataEntriesRetrievedEventArgs : EventArgs
    {
        public Guid SessionId { get; set; }

        /// <summary>
        /// Kept private, so handlers see only SessionId and DataEntries, even though the
        /// constructor records it.
        /// </summary>
        private Guid InvocationId { get; set; }

        public Dictionary<Guid, DateTime> DataEntries { get; set; }

        public DataEntriesRetrievedEventArgs(Guid sessionId, Guid invocationId, Dictionary<Guid, DateTime> dataEntries)
        {
            SessionId = sessionId;
            InvocationId = invocationId;
            DataEntries = dataEntries;
        }
    }
}

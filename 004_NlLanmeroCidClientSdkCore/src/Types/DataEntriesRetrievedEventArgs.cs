/*
 * Event data raised when a set of data entries comes back for a session and invocation.
 */
using System;
using System.Collections.Generic;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    internal delegate void DataEntriesRetrievedEventHandler(object sender, DataEntriesRetrievedEventArgs eventArgs);

    internal class DataEntriesRetrievedEventArgs : EventArgs
    {
        public DataEntriesRetrievedEventArgs(Guid sessionId, Guid invocationId, Dictionary<Guid, DateTime> dataEntries)
        {
            SessionId = sessionId;
            InvocationId = invocationId;
            DataEntries = dataEntries;
        }

        public Guid SessionId { get; }

        public Guid InvocationId { get; }

        /// <summary>
        /// Keyed by Guid with a DateTime for each entry; the caller's dictionary is stored as
        /// given, not copied, so later changes to it show through here.
        /// </summary>
        public Dictionary<Guid, DateTime> DataEntries { get; }
    }
}

/*
 * Public contract for fetching data entries; the two Get methods return nothing, and the five
 * events carry retrieved or received entries and cancellation reasons.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public interface IDataManager
    {
        event DataEntriesRetrivedEventHandler DataEntriesRetrieved;

        event DataEntryRetrievedEventHandler DataEntryRetrieved;

        event DataEntriesCancelledEventHandler DataEntriesCancelled;

        event DataEntryCancelledEventHandler DataEntryCancelled;

        event DataEntryReceivedEventHandler DataEntryReceived;

        void GetDataEntries(Guid sessionId);

        void GetDataEntry(Guid sessionId, Guid dataEntryId);
    }
}

/*
 * Contract for storing entries under their own or a given Guid, fetching or removing them by
 * transaction id, and listing them all. The bool-returning out variants report whether the entry
 * was found.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core.Store
{
    using System;
    using System.Collections.Generic;

    public interface IDataEntryStore
    {
        void Store(DataEntryStoreEntry dataEntryStoreEntry);

        void Store(Guid id, DataEntryStoreEntry dataEntryStoreEntry);

        bool Retrieve(Guid transactionId, out DataEntryStoreEntry dataEntryStoreEntry);

        DataEntryStoreEntry Fetch(Guid transactionId);

        void Remove(Guid transactionId);

        bool Remove(Guid transactionId, out DataEntryStoreEntry dataEntryStoreEntry);

        List<DataEntryStoreEntry> GetItems();
    }
}

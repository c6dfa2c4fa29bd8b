/*
 * Keeps data entry store entries in memory in a concurrent dictionary keyed by Guid, giving
 * lock-free add, lookup and removal across threads. Adds never overwrite: a second Store with a
 * key already present is silently ignored. Lookups and removals of absent keys return false or
 * null instead of throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Store
{
    internal class MemoryDataEntryStore : IDataEntryStore
    {
        #region Fields

        private ConcurrentDictionary<Guid, DataEntryStoreEntry> _dataEntries = new ConcurrentDictionary<Guid, DataEntryStoreEntry>();

        #endregion


        #region Methods

        /// <inheritdoc />
        public void Remove(Guid transactionId)
        {
            _dataEntries.TryRemove(transactionId, out _);
        }

        /// <inheritdoc />
        public bool Remove(Guid transactionId, out DataEntryStoreEntry dataEntryStoreEntry)
        {
            return _dataEntries.TryRemove(transactionId, out dataEntryStoreEntry);
        }

        /// <inheritdoc />
        public bool Retrieve(Guid transactionId, out DataEntryStoreEntry dataEntryStoreEntry)
        {
            return _dataEntries.TryGetValue(transactionId, out dataEntryStoreEntry);
        }

        /// <inheritdoc />
        public DataEntryStoreEntry Fetch(Guid transactionId)
        {
            _dataEntries.TryGetValue(transactionId, out var dataEntryStoreEntry);
            return dataEntryStoreEntry;
        }

        /// <inheritdoc />
        public void Store(DataEntryStoreEntry dataEntryStoreEntry)
        {
            // Keys the entry by its DataEntry.Id, so a null entry or a null DataEntry throws here.
            // Use the overload below to choose the key yourself.
            _dataEntries.TryAdd(dataEntryStoreEntry.DataEntry.Id, dataEntryStoreEntry);
        }

        /// <inheritdoc />
        public void Store(Guid id, DataEntryStoreEntry dataEntryStoreEntry)
        {
            _dataEntries.TryAdd(id, dataEntryStoreEntry);
        }

        /// <inheritdoc />
        public List<DataEntryStoreEntry> GetItems()
        {
            // Returns a snapshot list, so later changes to the store do not show up in it.
            return _dataEntries.Values.ToList();
        }

        #endregion
    }
}

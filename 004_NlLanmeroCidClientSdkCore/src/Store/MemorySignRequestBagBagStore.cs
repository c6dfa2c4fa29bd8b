/*
 * Keeps sign request bag entries in memory in a concurrent dictionary keyed by TransactionId.
 * Store ignores an entry whose transaction is already present. The two Remove overloads differ
 * only in whether the removed entry is handed back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Store
{
    internal class MemorySignRequestBagBagStore : ISignRequestBagStore
    {
        #region Fields

        private readonly ConcurrentDictionary<Guid, SignRequestBagStoreEntry> _store = new ConcurrentDictionary<Guid, SignRequestBagStoreEntry>();

        #endregion

        #region Methods

        /// <inheritdoc />
        public void Store(SignRequestBagStoreEntry signDataRequestBagStoreEntry)
        {
            _store.TryAdd(signDataRequestBagStoreEntry.TransactionId, signDataRequestBagStoreEntry);
        }

        /// <inheritdoc />
        public bool Remove(Guid transactionId, out SignRequestBagStoreEntry signRequestBagStoreEntry)
        {
            return _store.TryRemove(transactionId, out signRequestBagStoreEntry);
        }

        /// <inheritdoc />
        public void Remove(Guid transactionId)
        {
            _store.TryRemove(transactionId, out _);
        }

        /// <inheritdoc />
        public bool Retrieve(Guid transactionId, out SignRequestBagStoreEntry signDataRequestBag)
        {
            return _store.TryGetValue(transactionId, out signDataRequestBag);
        }

        /// <inheritdoc />
        public IEnumerable<SignRequestBagStoreEntry> Items => _store.Values.ToList();

        #endregion
    }
}

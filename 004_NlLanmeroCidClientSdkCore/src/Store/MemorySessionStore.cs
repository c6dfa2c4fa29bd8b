/*
 * Holds sessions in memory, keyed by their Id, in a concurrent dictionary. Storing an Id that is
 * already present keeps the first entry, and Fetch returns null for an unknown Id rather than
 * throwing.
 */
using System;
using System.Collections.Concurrent;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Store
{
    internal class MemorySessionStore : ISessionStore
    {
        #region Fields

        private readonly ConcurrentDictionary<Guid, SessionStoreEntry> _sessions = new ConcurrentDictionary<Guid, SessionStoreEntry>();

        #endregion

        #region Methods

        /// <inheritdoc />
        public void Store(SessionStoreEntry sessionStoreEntry)
        {
            _sessions.TryAdd(sessionStoreEntry.Id, sessionStoreEntry);
        }

        /// <inheritdoc />
        public void Remove(Guid id)
        {
            _sessions.TryRemove(id, out _);
        }

        /// <inheritdoc />
        public SessionStoreEntry Fetch(Guid id)
        {
            _sessions.TryGetValue(id, out var sessionStoreEntry);
            return sessionStoreEntry;
        }

        /// <inheritdoc />
        public bool Contains(Guid id)
        {
            // Reports presence only at the moment of the call. Another thread may remove the
            // session before a following Fetch, so check Fetch's result for null.
            return _sessions.ContainsKey(id);
        }

        #endregion
    }
}

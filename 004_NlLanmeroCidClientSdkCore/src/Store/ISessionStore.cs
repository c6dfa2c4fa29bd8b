/*
 * Contract to store session entries and to fetch, remove or check them by Guid.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core.Store
{
    using System;

    internal interface ISessionStore
    {
        void Store(SessionStoreEntry sessionStoreEntry);

        void Remove(Guid id);

        SessionStoreEntry Fetch(Guid id);

        bool Contains(Guid id);
    }
}

/*
 * Contract for a store of sign request bag entries keyed by transaction id; the Remove overload
 * with an out parameter also hands back the entry it removed.
 */
using System;
using System.Collections.Generic;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Store
{
    internal interface ISignRequestBagStore
    {
        void Store(SignRequestBagStoreEntry signDataRequestBagStoreEntry);

        bool Remove(Guid transactionId, out SignRequestBagStoreEntry signDataRequestBag);

        bool Retrieve(Guid transactionId, out SignRequestBagStoreEntry signDataRequestBag);

        void Remove(Guid transactionId);

        IEnumerable<SignRequestBagStoreEntry> Items { get; }
    }
}

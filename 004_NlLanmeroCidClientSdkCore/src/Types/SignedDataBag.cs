/*
 * Signatures keyed by each SignedData's own Id, tagged with their transaction.
 */
using System;
using System.Collections.Generic;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    internal class SignedDataBag : Dictionary<Guid, SignedData>
    {
        public SignedDataBag()
        {
        }

        public SignedDataBag(Guid transactionId)
        {
            TransactionId = transactionId;
        }

        public Guid TransactionId { get; set; }

        public void Add(SignedData signedData)
        {
            // Uses the item's Id as key. A repeated Id throws ArgumentException, as Dictionary.Add
            // does.
            Add(signedData.Id, signedData);
        }
    }
}

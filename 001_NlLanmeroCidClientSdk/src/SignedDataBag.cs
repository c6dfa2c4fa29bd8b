/*
 * Dictionary of signed results keyed by their IDs and tagged with a transaction ID.
 */
using System;
using System.Collections.Generic;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public sealed class SignedDataBag : Dictionary<Guid, SignedData>
    {
        public SignedDataBag()
        {
        }

        internal SignedDataBag(Guid transactionId)
        {
            TransactionId = transactionId;
        }

        /// <summary>
        /// Copies the given entries; the public constructor instead leaves TransactionId as
        /// Guid.Empty.
        /// </summary>
        internal SignedDataBag(IDictionary<Guid, SignedData> dictionary, Guid transactionId) : base(dictionary)
        {
            TransactionId = transactionId;
        }

        internal void Add(SignedData signedData)
        {
            // Keys the entry by signedData.Id, so a duplicate ID throws ArgumentException.
            Add(signedData.Id, signedData);
        }

        public Guid TransactionId { get; set; }
    }
}

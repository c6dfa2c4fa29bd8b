/*
 * Pairs a sign data request bag with its transaction, its session and its status for the sign
 * request bag store, which keys each entry by TransactionId.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Store
{
    using Nl.Lanmero.Cid.Client.Sdk.Core.Types;

    internal class SignRequestBagStoreEntry
    {
        #region Constructors
        /// <summary>
        /// Leaves both Ids as Guid.Empty and the bag null. Set TransactionId before storing, since
        /// the store keys entries on it.
        /// </summary>
        public  SignRequestBagStoreEntry() {}

        public SignRequestBagStoreEntry(Guid sessionId, Guid transactionId, SignDataRequestBag signDataRequestBag,
            SignRequestBagStoreEntryStatus status)
        {
            TransactionId = transactionId;
            SignDataRequestBag = signDataRequestBag;
            Status = status;
            SessionId = sessionId;
        }

        #endregion

        #region Properties

        public Guid TransactionId { get; set; }
        public Guid SessionId { get; set; }

        public SignDataRequestBag SignDataRequestBag { get; set; }

        public SignRequestBagStoreEntryStatus Status { get; set; }

        #endregion
    }
}

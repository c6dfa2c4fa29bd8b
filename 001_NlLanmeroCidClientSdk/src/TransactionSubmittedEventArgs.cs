/*
 * Event data for a submitted transaction: the session and transaction IDs plus the request bag,
 * which is kept by reference, so a handler sees the submitter's object. The IDs stay settable, but
 * the bag does not.
 */
using System;
using Nl.Lanmero.Cid.Client.Sdk.Options;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public delegate void TransactionSubmittedEventHandler(object sender, TransactionSubmittedEventArgs eventArgs);

    public class
        TransactionSubmittedEventArgs : EventArgs
    {
        public TransactionSubmittedEventArgs(Guid sessionId, Guid transactionId, SignDataRequestBag signDataRequestBag)
        {
            SignDataRequestBag = signDataRequestBag;
            SessionId = sessionId;
            TransactionId = transactionId;
        }

        public Guid SessionId { get; set; }

        public Guid TransactionId { get; set; }

        public SignDataRequestBag SignDataRequestBag { get; }
    }
}

/*
 * Event data for a submitted transaction, carrying the SignDataRequestBag with the session,
 * invocation and transaction ids, the same values that the session-based IServiceProxy.SubmitBag
 * overload takes.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    internal delegate void TransactionSubmittedEventHandler(object sender, TransactionSubmittedEventArgs eventArgs);

    internal class TransactionSubmittedEventArgs : EventArgs
    {
        public TransactionSubmittedEventArgs(Guid sessionId, Guid invocationId, Guid transactionId, SignDataRequestBag signDataRequestBag)
        {
            SessionId = sessionId;
            InvocationId = invocationId;
            TransactionId = transactionId;
            SignDataRequestBag = signDataRequestBag;
        }

        public Guid SessionId { get; }

        public Guid InvocationId { get; }

        public Guid TransactionId { get; }

        public SignDataRequestBag SignDataRequestBag { get; }
    }
}

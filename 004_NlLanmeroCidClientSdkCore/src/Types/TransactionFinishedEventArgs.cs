/*
 * Event data for a finished transaction, carrying a SignedDataBag with the session, invocation and
 * transaction ids; IResponseService.SubmitSignedBag takes the same four values.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    internal delegate void TransactionFinishedEventHandler(object sender, TransactionFinishedEventArgs eventArgs);

    internal class TransactionFinishedEventArgs : EventArgs
    {
        public TransactionFinishedEventArgs(Guid sessionId, Guid invocationId, Guid transactionId, SignedDataBag signedDataBag)
        {
            SessionId = sessionId;
            InvocationId = invocationId;
            TransactionId = transactionId;
            SignedDataBag = signedDataBag;
        }

        public Guid SessionId { get; }

        public Guid InvocationId { get; }

        public Guid TransactionId { get; }

        public SignedDataBag SignedDataBag { get; }
    }
}

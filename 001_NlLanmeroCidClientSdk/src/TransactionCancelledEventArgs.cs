/*
 * Event data for a cancelled signing transaction, naming the session, the transaction and the
 * reason; all three are read-only after construction.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public delegate void TransactionCancelledEventHandler(object sender, TransactionCancelledEventArgs eventArgs);

    public class
        TransactionCancelledEventArgs : EventArgs
    {
        public TransactionCancelledEventArgs(Guid sessionId, Guid transactionId, TransactionCancelledReason reason)
        {
            SessionId = sessionId;
            TransactionId = transactionId;
            Reason = reason;
        }

        public Guid SessionId { get; }

        public Guid TransactionId { get; }

        public TransactionCancelledReason Reason { get; }
    }
}

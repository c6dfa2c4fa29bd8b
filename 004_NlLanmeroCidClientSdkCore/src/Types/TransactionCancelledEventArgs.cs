/*
 * Handler delegate, reasons and event data for a cancelled transaction, used by
 * TransactionCancelled and InternalTransactionCancelled on IServiceProxy and by
 * TransactionCancelled on IResponseService.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    internal delegate void TransactionCancelledEventHandler(object sender, TransactionCancelledEventArgs eventArgs);

    /// <summary>
    /// Starts at 1, so the values run from 1 to 13 and a default 0 is not a valid reason.
    /// </summary>
    internal enum TransactionCancelledReason
    {
        TimedOut = 1,
        SignerCancelled,
        SessionNotOpen,
        IncorrectData,
        IncorrectProfile,
        InvalidCertificate,
        IncorrectSignature,
        UnknownSigner,
        IncorrectRequestOptions,
        Unsupported,
        Disconnected,
        Error,
        WrongPin
    }

    /// <summary>
    /// Carries a transaction id but no invocation id, unlike TransactionFinishedEventArgs, so a
    /// handler can match cancellations only by session and transaction.
    /// </summary>
    internal class TransactionCancelledEventArgs : EventArgs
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

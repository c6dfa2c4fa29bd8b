/*
 * Internal disposable contract that submits a signed data bag for a session and reports whether it
 * was submitted or cancelled.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    interface ITransactionClient : IDisposable
    {
        event TransactionSubmittedEventHandler TransactionSubmitted;

        event TransactionCancelledEventHandler TransactionCancelled;

        void Submit(Guid sessionId, SignedDataBag signedDataBag);
    }
}

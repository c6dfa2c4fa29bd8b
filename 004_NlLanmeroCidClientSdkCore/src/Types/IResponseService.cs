/*
 * Contract for the service side of signing sessions: it accepts, cancels or closes sessions, takes
 * signed bags and nonce lookups, and unregisters connections. Every method returns void, so
 * results can only come back through its events.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    internal interface IResponseService : IExecutionInfo
    {
        event SessionOpenedEventHandler SessionOpened;
        event SessionClosedEventHandler SessionClosed;
        event SessionOpenCancelledEventHandler SessionOpenCancelled;
        event NonceInformationRetrievedEventHandler NonceInformationRetrieved;
        event TransactionFinishedEventHandler TransactionFinished;
        event TransactionSubmittedEventHandler TransactionSubmitted;
        event TransactionCancelledEventHandler TransactionCancelled;

        void SubmitSignedBag(Guid sessionId, Guid invocationId, Guid transactionId, SignedDataBag signedDataBag);

        void RetrieveNonceInformation(Guid invocationId, string nonce, SecureElement secureElement);

        void AcceptSession(Guid sessionId, Guid invocationId);

        void CancelOpenSession(Guid sessionId, Guid invocationId, SessionOpenCancelledReason reason);

        void CloseSession(Guid sessionId, Guid invocationId, SessionClosedReason reason);

        /// <summary>
        /// Takes only an invocation id, so it drops a connection without reference to any session.
        /// </summary>
        void UnregisterConnection(Guid invocationId);
    }
}

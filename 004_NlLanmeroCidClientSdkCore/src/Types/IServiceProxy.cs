/*
 * Contract for the proxy that drives a secure element, its sessions and data entries: callers
 * request work through void methods and learn the outcome from paired success and cancellation
 * events, such as SessionOpened and SessionOpenCancelled. Most calls carry a session id and an
 * invocation id, and most event args hand those ids back so a caller can match a reply to its
 * request. IsSecureElementInserted and IsSecureElementReady let callers query card state directly.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    internal interface IServiceProxy : IExecutionInfo
    {
        event SessionInitializedEventHandler SessionInitialized;
        event SessionSignedEventHandler SessionSigned;
        event SessionOpenedEventHandler SessionOpened;
        event SessionClosedEventHandler SessionClosed;
        event SessionOpenCancelledEventHandler SessionOpenCancelled;
        event SecureElementRetrievedEventHandler SecureElementRetrieved;
        event SecureElementRetrieveCancelledEventHandler SecureElementRetrieveCancelled;
        event SecureElementInsertedEventHandler SecureElementInserted;
        event SecureElementReadyEventHandler SecureElementReady;
        event SecureElementRemovedEventHandler SecureElementRemoved;
        event TransactionFinishedEventHandler TransactionFinished;
        event TransactionCancelledEventHandler TransactionCancelled;
        event SessionRetrievedEventHandler SessionRetrieved;
        event SessionRetrieveCancelledEventHandler RetrieveSessionCancelled;
        event DataEntriesRetrievedEventHandler DataEntriesRetrieved;
        event DataEntriesCancelledEventHandler DataEntriesCancelled;
        event DataEntryCancelledEventHandler DataEntryCancelled;
        event DataEntryFetchedEventHandler DataEntryFetched;
        event DataEntryRetrievedEventHandler DataEntryRetrieved;
        event DataEntrySubmittedEventHandler DataEntrySubmitted;
        /// <summary>
        /// These use the same delegate types as TransactionFinished and TransactionCancelled, so
        /// one handler can serve both the public and the internal pair.
        /// </summary>
        event TransactionFinishedEventHandler InternalTransactionFinished;
        event TransactionCancelledEventHandler InternalTransactionCancelled;
        event PinCheckedEventHandler PinCheckVerified;

        bool IsSecureElementInserted { get; }

        bool IsSecureElementReady { get; }

        void Start(Guid invocationId);

        void InitializeCaches(Guid invocationId);

        void Stop();

        void RetrieveSecureElement(Guid sessionId, Guid invocationId);

        void RetrieveSession(Guid sessionId, Guid invocationId);

        void CheckPin(Guid sessionId, Guid invocationId, SecureString pin);

        /// <summary>
        /// Two overloads open an attached session: one with a PIN held in a SecureString, the other
        /// with an X509 certificate.
        /// </summary>
        void OpenAttachedSession(Guid sessionId, Guid invocationId,
            SecureString pin);

        void OpenAttachedSession(Guid sessionId, Guid invocationId,
            X509Certificate2 certificate);

        /// <summary>
        /// Opens a detached session from a string ura instead of a PIN or a certificate.
        /// </summary>
        void OpenDetachedSession(Guid sessionId, Guid invocationId, String ura);

        void CloseSession(Guid sessionId, Guid invocationId, SessionClosedReason reason);

        void SubmitBag(Guid sessionId, Guid invocationId, Guid transactionId, SignDataRequestBag signDataRequestBag);

        void SubmitBag(Guid sessionId, Guid invocationId, Guid transactionId, SignDataRequestBag signDataRequestBag, bool local);

        /// <summary>
        /// Identifies the signer by user name instead of by a session id.
        /// </summary>
        void SubmitBag(String signerUserName, Guid invocationId, Guid transactionId,
            SignDataRequestBag signDataRequestBag);

        void SubmitSignedNonce(Guid sessionId, Guid invocationId, String signature,
            String nonce);

        void FetchDataEntries(Guid sessionId, Guid invocationId);

        void FetchDataEntry(Guid sessionId, Guid invocationId, Guid dataEntryId);

        /// <summary>
        /// Fetches a data entry by id without a session id.
        /// </summary>
        void FetchDataEntry(Guid invocationId, Guid dataEntryId);

        void ProvideDiagnose(Dictionary<string, object> dictionary);
    }
}

/*
 * Serves as the abstract base for service proxies: subclasses implement the request methods, and
 * this class owns the events through which results are reported. C# field-like events can only be
 * raised by the class that declares them, so each event has a protected Handle method that a
 * subclass calls to fire it, with this object as sender. The execution members (CanExecute,
 * ExecutionMode and the two internal transaction events) form a second contract on the same
 * object. Apart from the event delegates, no state is kept here, and this class does not enforce
 * any order of calls.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
    internal abstract class ServiceProxyBase : Types.IServiceProxy, Types.IExecutionInfo
    {
        protected ServiceProxyBase()
        {
        }

        /// <summary>
        /// Abstract probes of the secure element. Subclasses decide how insertion and readiness are
        /// detected, and nothing in this class reads them.
        /// </summary>
        public abstract bool IsSecureElementInserted { get; }
        public abstract bool IsSecureElementReady { get; }

        #region IServiceProxy implementation

        /// <summary>
        /// Each event's backing delegate is null until something subscribes. The Handle methods
        /// raise events with ?.Invoke, so raising an event that has no listener does nothing.
        /// </summary>
        public event Types.SessionSignedEventHandler SessionSigned;
        public event Types.SessionInitializedEventHandler SessionInitialized;
        public event Types.SessionOpenedEventHandler SessionOpened;
        public event Types.SessionRetrievedEventHandler SessionRetrieved;
        public event Types.SessionRetrieveCancelledEventHandler RetrieveSessionCancelled;
        public event Types.SessionClosedEventHandler SessionClosed;
        public event Types.SessionOpenCancelledEventHandler SessionOpenCancelled;
        public event Types.PinCheckedEventHandler PinCheckVerified;
        public event Types.SecureElementRetrievedEventHandler SecureElementRetrieved;
        public event Types.SecureElementRetrieveCancelledEventHandler SecureElementRetrieveCancelled;
        public event Types.SecureElementInsertedEventHandler SecureElementInserted;
        public event Types.SecureElementReadyEventHandler SecureElementReady;
        public event Types.SecureElementRemovedEventHandler SecureElementRemoved;
        public event Types.TransactionFinishedEventHandler TransactionFinished;
        public event Types.TransactionCancelledEventHandler TransactionCancelled;
        public event Types.DataEntriesRetrievedEventHandler DataEntriesRetrieved;
        public event Types.DataEntryRetrievedEventHandler DataEntryRetrieved;
        public event Types.DataEntriesCancelledEventHandler DataEntriesCancelled;
        public event Types.DataEntryCancelledEventHandler DataEntryCancelled;
        public event Types.DataEntrySubmittedEventHandler DataEntrySubmitted;
        public event Types.DataEntryFetchedEventHandler DataEntryFetched;

        public abstract void Start(Guid invocationId);
        public abstract void InitializeCaches(Guid invocationId);
        public abstract void Stop();

        /// <summary>
        /// Most request methods take a session id plus an invocation id. The Handle methods accept
        /// the same two Guids, so a subclass can put them into the args of the matching result
        /// event.
        /// </summary>
        public abstract void RetrieveSecureElement(Guid sessionId, Guid invocationId);
        public abstract void CheckPin(Guid sessionId, Guid invocationId, SecureString pin);
        /// <summary>
        /// These two overloads differ only in the credential: a PIN held in a SecureString, or an
        /// X509Certificate2. Overload resolution picks one by the argument's static type.
        /// </summary>
        public abstract void OpenAttachedSession(Guid sessionId, Guid invocationId, SecureString pin);
        public abstract void OpenAttachedSession(Guid sessionId, Guid invocationId, X509Certificate2 certificate);
        public abstract void OpenDetachedSession(Guid sessionId, Guid invocationId, string ura);
        public abstract void RetrieveSession(Guid sessionId, Guid invocationId);
        public abstract void CloseSession(Guid sessionId, Guid invocationId, Types.SessionClosedReason reason);

        public abstract void SubmitBag(Guid sessionId, Guid invocationId, Guid transactionId,
            Types.SignDataRequestBag signDataRequestBag);

        /// <summary>
        /// Identifies the signer by user name instead of by session id. The overload below adds a
        /// boolean local flag, and its meaning is left to the subclass.
        /// </summary>
        public abstract void SubmitBag(string signerUserName, Guid invocationId, Guid transactionId,
            Types.SignDataRequestBag signDataRequestBag);

        public abstract void SubmitBag(Guid sessionId, Guid invocationId, Guid transactionId,
            Types.SignDataRequestBag signDataRequestBag, bool local);

        public abstract void SubmitSignedNonce(Guid sessionId, Guid invocationId, string signature, string nonce);
        public abstract void FetchDataEntries(Guid sessionId, Guid invocationId);
        public abstract void FetchDataEntry(Guid sessionId, Guid invocationId, Guid dataEntryId);
        public abstract void FetchDataEntry(Guid invocationId, Guid dataEntryId);
        public abstract void ProvideDiagnose(Dictionary<string, object> dictionary);

        #endregion

        #region Protected Event Handling

        /// <summary>
        /// With the null-conditional call, the whole invocation is skipped when no listener is
        /// attached, including building the event args. The delegate is read only once, so a
        /// listener removed on another thread at the same moment cannot cause a
        /// NullReferenceException.
        /// </summary>
        protected void HandleSessionInitialized(Guid sessionId, Guid invocationId, string nonce,
            DateTime serviceDateTime)
        {
            SessionInitialized?.Invoke(this,
                new Types.SessionInitializedEventArgs(sessionId, invocationId, nonce, serviceDateTime));
        }

        protected void HandleSessionSigned(Guid sessionId, Guid invocationId, string nonce,
            DateTime serviceDateTime)
        {
            SessionSigned?.Invoke(this,
                new Types.SessionSignedEventArgs(sessionId, invocationId, nonce, serviceDateTime));
        }

        protected void HandleSessionOpened(Guid sessionId, Guid invocationId, Types.SecureElement secureElement)
        {
            SessionOpened?.Invoke(this, new Types.SessionOpenedEventArgs(sessionId, invocationId, secureElement));
        }

        protected void HandlePinCheckVerified(Guid sessionId, Guid invocationId, bool verified)
        {
            PinCheckVerified?.Invoke(this, new Types.PinCheckedEventArgs(sessionId, invocationId, verified));
        }

        protected void HandleSessionRetrieved(Guid sessionId, Guid invocationId, Types.SecureElement secureElement)
        {
            SessionRetrieved?.Invoke(this, new Types.SessionRetrievedEventArgs(sessionId, invocationId, secureElement));
        }

        protected void HandleRetrieveSessionCancelled(Guid sessionId, Guid invocationId,
            Types.SessionRetrieveCancelledReason reason)
        {
            RetrieveSessionCancelled?.Invoke(this,
                new Types.SessionRetrieveCancelledEventArgs(sessionId, invocationId, reason));
        }

        protected void HandleSessionClosed(Guid sessionId, Guid invocationId, Types.SessionClosedReason reason)
        {
            SessionClosed?.Invoke(this, new Types.SessionClosedEventArgs(sessionId, invocationId, reason));
        }

        /// <summary>
        /// Raises SessionOpenCancelled with the same args as HandleSessionOpenCancelled further
        /// down. A subclass may call either one, and listeners receive identical events.
        /// </summary>
        protected void HandleSessionCancelled(Guid sessionId, Guid invocationId, Types.SessionOpenCancelledReason reason)
        {
            SessionOpenCancelled?.Invoke(this, new Types.SessionOpenCancelledEventArgs(sessionId, invocationId, reason));
        }

        protected void HandleSecureElementRetrieved(Guid sessionId, Guid invocationId, Types.SecureElement secureElement)
        {
            SecureElementRetrieved?.Invoke(this,
                new Types.SecureElementRetrievedEventArgs(sessionId, invocationId, secureElement));
        }

        protected void HandleSecureElementRetrieveCancelled(Guid sessionId, Guid invocationId,
            Types.SecureElementRetrieveCancelledReason reason)
        {
            SecureElementRetrieveCancelled?.Invoke(this,
                new Types.SecureElementRetrieveCancelledEventArgs(sessionId, invocationId, reason));
        }

        protected void HandleTransactionFinished(Guid sessionId, Guid invocationId, Guid transactionId,
            Types.SignedDataBag signedDataBag)
        {
            TransactionFinished?.Invoke(this,
                new Types.TransactionFinishedEventArgs(sessionId, invocationId, transactionId, signedDataBag));
        }

        /// <summary>
        /// Fires InternalTransactionFinished from the execution contract rather than
        /// TransactionFinished. Only subscribers of the internal event see it, even though the args
        /// type is shared.
        /// </summary>
        protected void HandleInternalTransactionFinished(Guid sessionId, Guid invocationId, Guid transactionId,
            Types.SignedDataBag bag)
        {
            InternalTransactionFinished?.Invoke(this,
                new Types.TransactionFinishedEventArgs(sessionId, invocationId, transactionId, bag));
        }

        /// <summary>
        /// The cancellation args carry the session id, the transaction id and the reason. Both
        /// overloads raise the one public TransactionCancelled event, while the internal variant
        /// raises a separate event.
        /// </summary>
        protected void HandleTransactionCancelled(Guid sessionId, Guid transactionId,
            Types.TransactionCancelledReason reason)
        {
            TransactionCancelled?.Invoke(this,
                new Types.TransactionCancelledEventArgs(sessionId, transactionId, reason));
        }

        protected void HandleSessionOpenCancelled(Guid sessionId, Guid invocationId, Types.SessionOpenCancelledReason reason)
        {
            SessionOpenCancelled?.Invoke(this, new Types.SessionOpenCancelledEventArgs(sessionId, invocationId, reason));
        }

        protected void HandleTransactionCancelled(Guid sessionId, Guid invocationId, Guid transactionId,
            Types.TransactionCancelledReason reason)
        {
            TransactionCancelled?.Invoke(this,
                new Types.TransactionCancelledEventArgs(sessionId, transactionId, reason));
        }

        protected void HandleInternalTransactionCancelled(Guid sessionId, Guid invocationId, Guid transactionId,
            Types.TransactionCancelledReason reason)
        {
            InternalTransactionCancelled?.Invoke(this,
                new Types.TransactionCancelledEventArgs(sessionId, transactionId, reason));
        }

        /// <summary>
        /// These secure element notifications carry only an invocation id, because none of the
        /// three methods takes a session id.
        /// </summary>
        protected void HandleSecureElementInserted(Guid invocationId)
        {
            SecureElementInserted?.Invoke(this, new Types.SecureElementInsertedEventArgs(invocationId));
        }

        protected void HandleSecureElementReady(Guid invocationId)
        {
            SecureElementReady?.Invoke(this, new Types.SecureElementReadyEventArgs(invocationId));
        }

        protected void HandleSecureElementRemoved(Guid invocationId)
        {
            SecureElementRemoved?.Invoke(this, new Types.SecureElementRemovedEventArgs(invocationId));
        }

        protected void HandleDataEntriesRetrieved(Guid sessionId, Guid invocationId,
            Dictionary<Guid, DateTime> dataEntries)
        {
            // Unlike the methods above, the args object is created before the null check. It is
            // therefore built even when nobody subscribes.
            var args = new Types.DataEntriesRetrievedEventArgs(sessionId, invocationId, dataEntries);
            DataEntriesRetrieved?.Invoke(this, args);
        }

        protected void HandleDataEntryRetrieved(Guid sessionId, Guid invocationId,
            Guid dataEntryId, DataEntry entry)
        {
            var args = new Types.DataEntryRetrievedEventArgs(sessionId, invocationId, entry);
            DataEntryRetrieved?.Invoke(this, args);
        }

        protected void HandleDataEntrySubmitted(Guid invocationId, Guid id)
        {
            var args = new Types.DataEntrySubmittedEventArgs(invocationId, id);
            DataEntrySubmitted?.Invoke(this, args);
        }

        protected void HandleDataEntryFetched(Guid invocationId, DataEntry entry)
        {
            var args = new Types.DataEntryFetchedEventArgs(invocationId, entry);
            DataEntryFetched?.Invoke(this, args);
        }

        #endregion

        #region IExecutionInfo implementation

        /// <summary>
        /// Raised only through the HandleInternal methods above. These events share handler and
        /// args types with the public transaction events, but they have their own subscribers.
        /// </summary>
        public event Types.TransactionFinishedEventHandler InternalTransactionFinished;
        public event Types.TransactionCancelledEventHandler InternalTransactionCancelled;
        /// <summary>
        /// Each subclass states whether it can execute and in which ExecutionMode. This base class
        /// never consults these properties itself.
        /// </summary>
        public abstract bool CanExecute { get; }
        public abstract ExecutionMode ExecutionMode { get; }

        #endregion
    }
}

/*
 * Coordinates the session side of the client. Public calls (accept, close, cancel and nonce
 * retrieval) are wrapped in command objects and given to InvocationService, whose callbacks then
 * forward them to a service proxy. One proxy is built per environment code and is reachable by
 * environment code, by nonce and by session id. A session becomes addressable only after its nonce
 * information arrives and it is bound to the proxy found through the nonce. Proxy events come back
 * as commands executed with this object as the target; their handlers update the session store and
 * raise public events, swallowing exceptions thrown by subscribers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using Nl.Lanmero.Cid.Client.Sdk.Core.Commands;
using Nl.Lanmero.Cid.Client.Sdk.Core.Conversion;
using Nl.Lanmero.Cid.Client.Sdk.Core.Store;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;
using Nl.Lanmero.Cid.Client.Sdk.Core.Validators;

namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
    internal sealed class SessionClient : ISessionClient, IDisposable, Types.IExecutionInfo
    {
        private readonly ISessionStore _sessionStore;

        private readonly InvocationService _invocationService;

        private readonly Dictionary<Guid, IResponseService> _serviceProxiesBySession;
        private readonly Dictionary<string, IResponseService> _serviceProxiesByEnvironmentCode;
        private readonly Dictionary<string, IResponseService> _serviceProxiesByNonce;

        private readonly ICertificateValidator _certificateValidator;

        private readonly IWebServiceProxyFactory _serviceProxyFactory;

        /// <summary>
        /// Set only by Dispose. After that, public methods throw InvocationException, and command
        /// and event handlers return early, so a command executed after Dispose does nothing.
        /// </summary>
        private bool _disposed;

        public SessionClient(InvocationService invocationService, ISessionStore sessionStore,
            ICertificateValidator certificateValidator, IWebServiceProxyFactory serviceProxyFactory)
        {
            _invocationService = invocationService;
            _sessionStore = sessionStore;
            _serviceProxiesByEnvironmentCode = new Dictionary<string, IResponseService>();
            _serviceProxiesBySession = new Dictionary<Guid, IResponseService>();
            _serviceProxiesByNonce = new Dictionary<string, IResponseService>();
            _certificateValidator = certificateValidator;
            _serviceProxyFactory = serviceProxyFactory;
        }

        #region ISessionClient implementation

        /// <summary>
        /// Must be assigned before the first ConstructProxy call for a new environment code,
        /// because that path subscribes the new proxy to this client's transaction handlers.
        /// </summary>
        internal TransactionClient TransactionClient { get; set; }

        public event NonceInformationRetrievedEventHandler NonceInformationRetrieved;

        public event SessionOpenedEventHandler SessionOpened;

        public event SessionOpenCancelledEventHandler SessionOpenCancelled;

        public event SessionClosedEventHandler SessionClosed;

        /// <summary>
        /// GetProxy resolves the id through the session map. Accept, Close and Cancel therefore
        /// work only for sessions whose nonce information has already been retrieved; an unknown id
        /// throws KeyNotFoundException before any command is created or executed.
        /// </summary>
        public void Accept(Guid sessionId)
        {
            if (_disposed) throw new InvocationException("This object is disposed.");

            var command = new AcceptSessionCommand(sessionId, AcceptSessionCommandHandler);
            _invocationService.Execute(command, GetProxy(sessionId));
        }

        private void AcceptSessionCommandHandler(AcceptSessionCommand command)
        {
            if (_disposed) return;
            GetProxy(command.SessionId).AcceptSession(command.SessionId, command.InvocationId);
        }

        public void Close(Guid sessionId)
        {
            if (_disposed) throw new InvocationException("This object is disposed.");

            var command = new CloseSessionCommand(sessionId, CloseSessionCommandHandler,
                Types.SessionClosedReason.SignerRequested);
            _invocationService.Execute(command, GetProxy(sessionId));
        }

        public void RetrieveNonceInformation(string nonce, string environmentCode, SecureElement secureElement)
        {
            if (_disposed) throw new InvocationException("This object is disposed.");

            var command = new RetrieveNonceInformationSessionCommand(nonce, secureElement, environmentCode,
                RetrieveNonceInformationCommandHandler);
            // ConstructProxy runs here to give Execute its target, and the handler calls it again.
            // The second call finds the environment code already mapped and only rebinds the nonce
            // to the same proxy.
            _invocationService.Execute(command, ConstructProxy(environmentCode, nonce));
        }

        private void RetrieveNonceInformationCommandHandler(RetrieveNonceInformationSessionCommand command)
        {
            if (_disposed) return;
            ConstructProxy(command.EnvironmentCode, command.Nonce).RetrieveNonceInformation(command.InvocationId,
                command.Nonce, InputConverter.ToInternalSecureElement(command.SecureElement));
        }

        /// <summary>
        /// Keeps one proxy per environment code. For example, nonces n1 and n2 for environment code
        /// E both map to the proxy built on the first call. A repeated nonce is removed before Add,
        /// because Dictionary.Add throws on a duplicate key. Only a newly built proxy receives
        /// event subscriptions, so each proxy is subscribed once.
        /// </summary>
        private IResponseService ConstructProxy(string environmentCode, string nonce)
        {
            if (_serviceProxiesByEnvironmentCode.ContainsKey(environmentCode))
            {
                _serviceProxiesByNonce.Remove(nonce);
                _serviceProxiesByNonce.Add(nonce, _serviceProxiesByEnvironmentCode[environmentCode]);
                return _serviceProxiesByEnvironmentCode[environmentCode];
            }

            var proxy = _serviceProxyFactory.Construct(environmentCode) as IResponseService;
            proxy.SessionOpened += ServiceProxySessionOpened;
            proxy.SessionOpenCancelled += ServiceProxySessionOpenCancelled;
            proxy.SessionClosed += ServiceProxySessionClosed;
            proxy.NonceInformationRetrieved += ServiceProxyNonceInformationRetrieved;

            proxy.TransactionSubmitted += TransactionClient._serviceProxy_TransactionSubmitted;
            proxy.TransactionCancelled += TransactionClient._serviceProxy_TransactionCancelled;

            _serviceProxiesByEnvironmentCode.Add(environmentCode, proxy);

            _serviceProxiesByNonce.Remove(nonce);
            _serviceProxiesByNonce.Add(nonce, proxy);
            return proxy;
        }

        internal IResponseService GetProxy(string nonce)
        {
            // Both GetProxy overloads use the indexer, which throws KeyNotFoundException for an
            // unknown key instead of returning null.
            return _serviceProxiesByNonce[nonce];
        }

        internal IResponseService GetProxy(Guid sessionId)
        {
            return _serviceProxiesBySession[sessionId];
        }

        private void CloseSessionCommandHandler(CloseSessionCommand command)
        {
            if (_disposed) return;
            GetProxy(command.SessionId).CloseSession(command.SessionId, command.InvocationId,
                command.SessionClosedReason);
        }

        /// <summary>
        /// Unregisters each proxy once, whether it serves sessions or not. Closing does not set the
        /// disposed flag.
        /// </summary>
        public void Close()
        {
            if (_disposed) return;

            foreach (var proxy in _serviceProxiesByEnvironmentCode.Values)
            {
                //First unregister from connections to stop the service
                proxy.UnregisterConnection(Guid.NewGuid());
            }
        }

        public void Cancel(Guid sessionId)
        {
            if (_disposed) throw new InvocationException("This object is disposed.");
            var command = new CancelOpenSessionCommand(sessionId, CancelOpenSessionCommandHandler,
                Types.SessionOpenCancelledReason.SignerCancelled);
            _invocationService.Execute(command, GetProxy(sessionId));
        }

        private void CancelOpenSessionCommandHandler(CancelOpenSessionCommand command)
        {
            if (_disposed) return;
            // The store entry is removed before the proxy call. The session map keeps its binding,
            // which is what lets GetProxy on the next line still resolve the proxy.
            _sessionStore.Remove(command.SessionId);
            GetProxy(command.SessionId).CancelOpenSession(command.SessionId, command.InvocationId,
                command.SessionOpenCancelledReason);
        }

        /// <summary>
        /// Proxy events are not handled inline. Each one becomes a command run through
        /// InvocationService with this client as the target, and the reason is mapped to the
        /// external enum before the command is created.
        /// </summary>
        private void ServiceProxySessionClosed(object sender, Types.SessionClosedEventArgs eventArgs)
        {
            if (_disposed) return;
            var command = new SessionClosedEventCommand(eventArgs.SessionId, eventArgs.InvocationId, OutputConverter.ToExternalSessionClosedReason(eventArgs.Reason),
                SessionClosedEventCommandHandler);
            _invocationService.Execute(command, this);
        }

        private void SessionClosedEventCommandHandler(SessionClosedEventCommand command)
        {
            if (_disposed) return;
            _sessionStore.Remove(command.SessionId);
            try
            {
                // Subscriber exceptions are swallowed so that a failing listener cannot abort the
                // command. The store removal above has already happened by then.
                SessionClosed?.Invoke(this, new SessionClosedEventArgs(command.SessionId, command.Reason));
            }
            catch
            {
            }
        }

        private void ServiceProxyNonceInformationRetrieved(object sender,
            Types.NonceInformationRetrievedEventArgs eventArgs)
        {
            if (_disposed) return;
            var command = new NonceInformationRetrievedEventCommand(eventArgs.SessionId, eventArgs.InvocationId,
                eventArgs.NonceInformation, NonceInformationRetrievedEventCommandHandler);
            _invocationService.Execute(command, this);
        }

        private void NonceInformationRetrievedEventCommandHandler(NonceInformationRetrievedEventCommand command)
        {
            if (_disposed) return;
            // Trust depends only on the signature check. Untrusted nonce information is still
            // bound, stored and delivered, with Trusted set to false.
            var valid = true;
            valid = valid && ValidateNonceSignature(command.NonceInformation.ApplicantSignature,
                        command.NonceInformation.Nonce, _certificateValidator,
                        command.NonceInformation.ServerDataTime);
            var nonceInformation = OutputConverter.ToExternalNonceInformation(command.NonceInformation);
            nonceInformation.Trusted = valid;
            var serviceProxy = GetProxy(command.NonceInformation.Nonce);
            // Binds the session to the proxy that ConstructProxy registered under this nonce.
            // Dictionary.Add throws ArgumentException if the session id is already bound, which
            // stops the store and event steps below.
            _serviceProxiesBySession.Add(command.SessionId, serviceProxy);
            var sessionStoreEntry = new SessionStoreEntry(command.SessionId, serviceProxy as IServiceProxy);
            _sessionStore.Store(sessionStoreEntry);
            try
            {
                NonceInformationRetrieved?.Invoke(this,
                    new NonceInformationRetrievedEventArgs(command.SessionId, nonceInformation));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true only when every check passes. The base64 signature must decode as CMS
        /// signed data whose signature verifies; CheckSignature(true) checks the signature only and
        /// leaves certificate validity to the validator. The signing time must be no more than five
        /// minutes before the server time, the signer certificate must produce no validation
        /// errors, and the signed content must equal the decoded nonce. Any exception yields false,
        /// such as bad base64, a missing signer, or a second signed attribute that is not a signing
        /// time.
        /// </summary>
        private static bool ValidateNonceSignature(string signature, string nonce,
            ICertificateValidator certificateValidator, DateTime serverDateTime)
        {
            bool result;
            try
            {
                var signatureBytes = Convert.FromBase64String(signature);
                var nonceBytes = Convert.FromBase64String(nonce);
                var signedCms = new SignedCms();
                signedCms.Decode(signatureBytes);
                signedCms.CheckSignature(true);
                var signerInfo = signedCms.SignerInfos[0];
                var signingTime = (Pkcs9SigningTime) signedCms.SignerInfos[0].SignedAttributes[1].Values[0];
                // For example, a server time of 10:04 and a signing time of 10:00 give 4 minutes,
                // which passes; a server time of 10:06 gives 6 minutes, which fails.
                result = (serverDateTime - signingTime.SigningTime).TotalMinutes <= 5;
                result = result && certificateValidator.Validate(signerInfo.Certificate).Count == 0;
                result = result && signedCms.ContentInfo.Content.SequenceEqual(nonceBytes);
            }
            catch
            {
                result = false;
            }

            return result;
        }

        private void ServiceProxySessionOpenCancelled(object sender, Types.SessionOpenCancelledEventArgs eventArgs)
        {
            if (_disposed) return;
            var command = new SessionOpenCancelledEventCommand(eventArgs.SessionId, eventArgs.InvocationId,
                OutputConverter.ToExternalSessionOpenCancelledReason(eventArgs.Reason), SessionOpenCancelledEventCommandHandler);
            _invocationService.Execute(command, this);
        }

        private void SessionOpenCancelledEventCommandHandler(SessionOpenCancelledEventCommand command)
        {
            if (_disposed) return;
            try
            {
                SessionOpenCancelled?.Invoke(this,
                    new SessionOpenCancelledEventArgs(command.SessionId, command.Reason));
            }
            catch
            {
            }
        }

        private void ServiceProxySessionOpened(object sender, Types.SessionOpenedEventArgs args)
        {
            // The sender is kept on the command as IServiceProxy. The disposed flag is checked
            // when the command runs rather than here.
            var command = new SessionOpenedEventCommand(args.SessionId, args.InvocationId, args.SecureElement,
                SessionOpenedEventCommandHandler, sender as IServiceProxy);
            _invocationService.Execute(command, this);
        }

        private void SessionOpenedEventCommandHandler(SessionOpenedEventCommand command)
        {
            if (_disposed) return;
            var secureElement = OutputConverter.ToExternalSecureElement(command.SecureElement);
            // Fetch must find the entry stored by the nonce-information handler. The converted
            // secure element is set on that stored entry, and the same object is passed to
            // listeners.
            _sessionStore.Fetch(command.SessionId).SecureElement = secureElement;
            try
            {
                SessionOpened?.Invoke(this, new SessionOpenedEventArgs(command.SessionId, secureElement));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only sets the flag. The proxies, their event subscriptions and the maps are left as they
        /// are, and unregistering is done separately through Close().
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
        }

        #endregion

        #region IExecutionInfo implementation

        /// <summary>
        /// Describes this client as a command target for InvocationService: it can always execute,
        /// and it runs in multithreaded mode.
        /// </summary>
        public bool CanExecute => true;

        public ExecutionMode ExecutionMode => ExecutionMode.Multithreaded;

        #endregion
    }
}

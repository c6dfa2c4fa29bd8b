/*
 * Turns service-proxy events about a secure element (inserted, ready, removed, retrieved, retrieve
 * cancelled) into the store's own public events. Each proxy event becomes a command run through
 * the invocation service with this store as execution info. Because CanExecute is always true and
 * the mode is Multithreaded, subscribers are called on thread pool threads. Retrieve requests
 * instead use the proxy as execution info, so the proxy decides whether a retrieval runs now,
 * queues or waits. An inserted event also queues a cache initialization, which raises Ready when
 * the proxy already reports the element inserted and ready. Disposal only sets a flag: public
 * calls then throw and pending handlers return quietly.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
    using Nl.Lanmero.Cid.Client.Sdk.Core.Commands;
    using Nl.Lanmero.Cid.Client.Sdk.Core.Conversion;
    using Nl.Lanmero.Cid.Client.Sdk.Core.Parsers;
    using Nl.Lanmero.Cid.Client.Sdk.Core.Validators;
    using System;

    internal sealed class SecureElementStore : ISecureElementStore, Types.IExecutionInfo
    {
        private readonly Types.IServiceProxy _serviceProxy;
        private readonly InvocationService _invocationService;
        private readonly ICertificateParser _certificateParser;
        private readonly ICertificateValidator _certificateValidator;
        private bool _disposed;
        private readonly Caching.IChainCache _chainCache;

        public event SecureElementRetrievedEventHandler SecureElementRetrieved;

        public event SecureElementRetrieveCancelledEventHandler SecureElementRetrieveCancelled;

        public event SecureElementInsertedEventHandler SecureElementInserted;

        public event SecureElementReadyEventHandler SecureElementReady;

        public event SecureElementRemovedEventHandler SecureElementRemoved;

        public SecureElementStore(
            Types.IServiceProxy serviceProxy,
            InvocationService invocationService,
            ICertificateParser certificateParser,
            ICertificateValidator certificateValidator,
            Caching.IChainCache chainCache)
        {
            this._serviceProxy = serviceProxy;
            this._invocationService = invocationService;
            this._certificateParser = certificateParser;
            // Dispose does not detach these lambdas; the disposed flag makes each handler return
            // early instead.
            this._serviceProxy.SecureElementRetrieved += (s, e) => _serviceProxy_SecureElementRetrieved(s, e);
            this._serviceProxy.SecureElementRetrieveCancelled += (s, e) => _serviceProxy_SecureElementRetrieveCancelled(s, e);
            this._serviceProxy.SecureElementInserted += (s, e) => this._serviceProxy_SecureElementInserted(s, e);
            this._serviceProxy.SecureElementRemoved += (s, e) => this._serviceProxy_SecureElementRemoved(s, e);
            this._serviceProxy.SecureElementReady += (s, e) => this._serviceProxy_SecureElementReady(s, e);
            this._certificateValidator = certificateValidator;
            this._chainCache = chainCache;
        }

        #region Secure Element Inserted

        private void _serviceProxy_SecureElementInserted(object sender, Types.SecureElementInsertedEventArgs eventArgs)
        {
            if (this._disposed)
            {
                return;
            }
            // Create command.
            SecureElementInsertedEventCommand command = new SecureElementInsertedEventCommand(eventArgs.InvocationId, InsertedEventCommandHandler);
            // The proxy's event thread only creates and hands off the command; the public event is
            // raised later on a pool thread.
            this._invocationService.Execute(command, this);
        }

        private void InsertedEventCommandHandler(SecureElementInsertedEventCommand command)
        {
            if (this._disposed)
            {
                return;
            }
            // Initialize the caches with default items.
            this.InitializeCache(command.InvocationId);
            try
            {
                // Subscriber exceptions are swallowed so the command is not treated as failed and
                // re-raised through the wait queue.
                this.SecureElementInserted?.Invoke(this, new SecureElementInsertedEventArgs());
            }
            catch { }
        }

        #endregion

        #region Secure Element Ready

        private void _serviceProxy_SecureElementReady(object sender, Types.SecureElementReadyEventArgs eventArgs)
        {
            if (this._disposed)
            {
                return;
            }
            // Create command.
            SecureElementReadyEventCommand command = new SecureElementReadyEventCommand(eventArgs.InvocationId, ReadyEventCommandHandler);
            this._invocationService.Execute(command, this);
        }

        private void ReadyEventCommandHandler(SecureElementReadyEventCommand command)
        {
            if (this._disposed)
            {
                return;
            }
            try
            {
                // Same swallowing as for Inserted, so a failing subscriber does not cause this
                // event to be raised again.
                this.SecureElementReady?.Invoke(this, new SecureElementReadyEventArgs());
            }
            catch { }
        }

        #endregion

        #region Secure Element Removed

        private void _serviceProxy_SecureElementRemoved(object sender, Types.SecureElementRemovedEventArgs eventArgs)
        {
            if (this._disposed)
            {
                return;
            }
            // Create command.
            SecureElementRemovedEventCommand command = new SecureElementRemovedEventCommand(eventArgs.InvocationId, RemovedEventCommandHandler);
            this._invocationService.Execute(command, this);
        }

        private void RemovedEventCommandHandler(SecureElementRemovedEventCommand command)
        {
            if (this._disposed)
            {
                return;
            }
            try
            {
                // Raised with empty event args, so subscribers learn only that removal happened.
                this.SecureElementRemoved?.Invoke(this, new SecureElementRemovedEventArgs());
            }
            catch { }
        }

        #endregion

        /// <summary>
        /// Throws when disposed, unlike the private handlers, which return silently.
        /// </summary>
        internal void InitializeCache(Guid invocationId)
        {
            if (_disposed)
            {
                throw new InvocationException("This object is disposed.");
            }

            // Create command.
            InitializeCacheCommand command = new InitializeCacheCommand(invocationId, InitializeCacheCommandHandler);

            // Execute command.
            this._invocationService.Execute(command, this);
        }

        private void InitializeCacheCommandHandler(InitializeCacheCommand command)
        {
            if (_disposed)
            {
                return;
            }

            // Outside the try, so a failure in the proxy sends this command to the wait queue and
            // the initialization is retried.
            this._serviceProxy.InitializeCaches(command.InvocationId);

            try
            {
                // Both flags are read at this moment; if either is false, no Ready event comes
                // from this path.
                if (this._serviceProxy.IsSecureElementInserted && this._serviceProxy.IsSecureElementReady)
                {
                    this.SecureElementReady?.Invoke(this, new SecureElementReadyEventArgs());
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds the command without a session id; both overloads share RetrieveCommandHandler.
        /// </summary>
        public void Retrieve()
        {
            if (_disposed)
            {
                throw new InvocationException("This object is disposed.");
            }

            // Create command.
            RetrieveSecureElementCommand command = new RetrieveSecureElementCommand(RetrieveCommandHandler);

            // Execute command.
            this._invocationService.Execute(command, (Types.IExecutionInfo)_serviceProxy);
        }

        /// <summary>
        /// Both properties read straight through to the proxy on every call; the store keeps no
        /// copy.
        /// </summary>
        public bool IsSecureElementInserted => this._serviceProxy.IsSecureElementInserted;

        public bool IsSecureElementReady => this._serviceProxy.IsSecureElementReady;

        /// <summary>
        /// Retrieves the secure element.
        /// </summary>
        /// <param name="sessionId">The session id.</param>
        public void Retrieve(Guid sessionId)
        {
            if (_disposed)
            {
                throw new InvocationException("This object is disposed.");
            }

            // Create command.
            RetrieveSecureElementCommand command = new RetrieveSecureElementCommand(sessionId, RetrieveCommandHandler);

            // Execute command.
            this._invocationService.Execute(command, (Types.IExecutionInfo)_serviceProxy);
        }

        private void RetrieveCommandHandler(RetrieveSecureElementCommand command)
        {
            if (_disposed)
            {
                return;
            }
            // This raises no event itself. The store's Retrieved and RetrieveCancelled events are
            // raised only from the proxy's matching events wired in the constructor.
            this._serviceProxy.RetrieveSecureElement(command.SessionId, command.InvocationId);
        }

        #region Secure Element Retrieve Cancelled

        private void _serviceProxy_SecureElementRetrieveCancelled(object sender, Types.SecureElementRetrieveCancelledEventArgs eventArgs)
        {
            if (_disposed)
            {
                return;
            }
            // The reason is converted to the public enum here, before queuing, so the handler only
            // forwards stored values.
            SecureElementRetrieveCancelledEventCommand command = new SecureElementRetrieveCancelledEventCommand(eventArgs.SessionId, eventArgs.InvocationId, OutputConverter.ToExternalSecureElementRetrieveCancelledReason(eventArgs.Reason), SecureElementRetrieveCancelledEventCommandHandler);
            this._invocationService.Execute(command, this);
        }

        private void SecureElementRetrieveCancelledEventCommandHandler(SecureElementRetrieveCancelledEventCommand command)
        {
            if (_disposed)
            {
                return;
            }

            try
            {
                this.SecureElementRetrieveCancelled?.Invoke(this, new SecureElementRetrieveCancelledEventArgs(command.SessionId, command.Reason));
            }
            catch { }
        }

        #endregion

        #region Secure Element Retrieved

        private void _serviceProxy_SecureElementRetrieved(object sender, Types.SecureElementRetrievedEventArgs eventArgs)
        {
            if (_disposed)
            {
                return;
            }

            // Conversion, validation and parsing run on the proxy's event thread before any
            // command exists. An exception here goes back to the proxy's raiser, and no Retrieved
            // event follows.
            SecureElement externalSecureElement = OutputConverter.ToExternalSecureElement(eventArgs.SecureElement);

            foreach (var certificate in externalSecureElement.Certificates)
            {
                // Convert.FromBase64String throws FormatException when RawValue is not valid
                // Base64, which stops the loop for all remaining certificates.
                var warnings = _certificateValidator.Validate(Convert.FromBase64String(certificate.RawValue));
                // The parser gets the Base64 text plus the internal element, while the validator
                // gets the decoded bytes.
                certificate.ParsedFields = _certificateParser.Parse(certificate.RawValue, eventArgs.SecureElement);
                certificate.Warnings = warnings;
            }

            SecureElementRetrievedEventCommand command = new SecureElementRetrievedEventCommand(eventArgs.SessionId, eventArgs.InvocationId, externalSecureElement, SecureElementRetrievedEventCommandHandler);
            // The element is fully converted and annotated before queuing, so the handler only
            // hands it to subscribers.
            this._invocationService.Execute(command, this);
        }

        private void SecureElementRetrievedEventCommandHandler(SecureElementRetrievedEventCommand command)
        {
            if (this._disposed)
            {
                return;
            }
            try
            {
                this.SecureElementRetrieved?.Invoke(this, new SecureElementRetrievedEventArgs(command.SessionId, command.SecureElement));
            }
            catch { }
        }

        #endregion

        public void Dispose()
        {
            // Sets only the flag; proxy subscriptions and commands already queued are left in
            // place.
            this._disposed = true;
        }

        /// <summary>
        /// With this execution info, every command the store issues for itself runs immediately on
        /// the thread pool.
        /// </summary>
        public bool CanExecute { get { return true; } }

        public ExecutionMode ExecutionMode { get { return ExecutionMode.Multithreaded; } }
    }
}

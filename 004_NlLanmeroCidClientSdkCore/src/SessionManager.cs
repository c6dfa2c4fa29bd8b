/*
 * Runs the session lifecycle for the host: opening detached sessions, opening attached sessions
 * with a PIN or a certificate, checking a PIN and closing a session. Each public call wraps its
 * work in a command that the invocation service runs against the main proxy. The command handler
 * records a session store entry and then asks a proxy to act. Proxy events come back through
 * handlers subscribed in the constructors; each wraps the event in a command run with this object
 * as execution info, and its handler updates the store and raises this class's matching event.
 * Session initialization is answered by signing the server nonce with the client certificate.
 * SessionInitialized itself is raised only when the later signed notification arrives.
 */
using System;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Nl.Lanmero.Cid.Client.Sdk.Core.Caching;
using Nl.Lanmero.Cid.Client.Sdk.Core.Commands;
using Nl.Lanmero.Cid.Client.Sdk.Core.Conversion;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;
using Nl.Lanmero.Cid.Client.Sdk.Core.Parsers;
using Nl.Lanmero.Cid.Client.Sdk.Core.Store;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;
using Nl.Lanmero.Cid.Client.Sdk.Core.Validators;

namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
	/// <summary>
	///
	/// </summary>
	internal sealed class SessionManager :
        ISessionManager,
        IExecutionInfo
	{
		#region Private fields

		private readonly InvocationService _invocationService;
		private readonly IServiceProxy _serviceProxy;
		private readonly ISessionStore _sessionStore;
		private readonly ICertificateParser _certificateParser;
        private readonly ICertificateValidator _certificateValidator;
	    private readonly IChainCache _chainCache;
	    /// <summary>
	    /// Certificate that SignNonce signs server nonces with. Only the second constructor assigns
	    /// it, so with the first constructor it stays null.
	    /// </summary>
	    private readonly X509Certificate2 _clientCertificate;
	    private readonly IServiceProxyFactory _serviceProxyFactory;
	    /// <summary>
	    /// Kept so that every remote proxy created for a certificate-based session also gets the
	    /// transaction manager's event handlers attached.
	    /// </summary>
	    private readonly TransactionManager _transactionManager;
		private readonly ILogger _logger;

		/// <summary>
		/// Set by Dispose. Public methods throw when it is set, and handlers that check it return
		/// without doing any work.
		/// </summary>
		private bool _disposed;
		#endregion

		#region Constructors

		/// <summary>
		/// 
		/// </summary>
		/// <param name="serviceProxy"></param>
		/// <param name="invocationService"></param>
		/// <param name="sessionStore"></param>
		/// <param name="certificateParser"></param>
        /// <param name="certificateValidator"></param>
	    /// <param name="chainCache"></param>
	    /// <param name="logger"></param>
	    /// <param name="serviceProxyFactory"></param>
	    /// <param name="transactionManager"></param>
        internal SessionManager(IServiceProxy serviceProxy,
			InvocationService invocationService,
			ISessionStore sessionStore,
			ICertificateParser certificateParser,
            IChainCache chainCache,
            ICertificateValidator certificateValidator,
            IServiceProxyFactory serviceProxyFactory,
            TransactionManager transactionManager,
            ILogger logger)
		{
			// Same wiring as the second constructor, except that no client certificate is stored.
			_serviceProxy = serviceProxy;
			_invocationService = invocationService;
			_sessionStore = sessionStore;
			_certificateParser = certificateParser;
		    _certificateValidator = certificateValidator;
			// Attaches this instance's handlers to the main proxy's session events.
			InitializeEvents(serviceProxy);
            _chainCache = chainCache;
	        _serviceProxyFactory = serviceProxyFactory;
	        _transactionManager = transactionManager;
			_logger = logger;
		}

        /// <summary>
        /// 
        /// </summary>
        /// <param name="serviceProxy"></param>
        /// <param name="invocationService"></param>
        /// <param name="sessionStore"></param>
        /// <param name="certificateParser"></param>
        /// <param name="certificateValidator"></param>
        /// <param name="chainCache"></param>
        /// <param name="clientCertificate"></param>
        /// <param name="serviceProxyFactory"></param>
        /// <param name="transactionManager"></param>
        /// <param name="logger"></param>
        internal SessionManager(IServiceProxy serviceProxy,
            InvocationService invocationService,
            ISessionStore sessionStore,
            ICertificateParser certificateParser,
            IChainCache chainCache,
            ICertificateValidator certificateValidator,
            X509Certificate2 clientCertificate,
            IServiceProxyFactory serviceProxyFactory,
            TransactionManager transactionManager,
            ILogger logger)
        {
            // Same as the first constructor, plus the client certificate that signs server nonces
            // during session initialization.
            _serviceProxy = serviceProxy;
            _invocationService = invocationService;
            _sessionStore = sessionStore;
            _certificateParser = certificateParser;
            _certificateValidator = certificateValidator;
            InitializeEvents(serviceProxy);
            _chainCache = chainCache;
            _clientCertificate = clientCertificate;
            _serviceProxyFactory = serviceProxyFactory;
            _transactionManager = transactionManager;
            _logger = logger;
        }
        #region Initialize

		/// <summary>
		/// 
		/// </summary>
		/// <param name="serviceProxy"></param>
		private void InitializeEvents(IServiceProxy serviceProxy)
		{
			// Runs for the main proxy in the constructors and again for every remote proxy created
			// in OpenAttachedCommandHandler. Events from any of these proxies therefore reach the
			// same handlers below.
			serviceProxy.SessionOpened += _serviceProxy_SessionOpened;
			serviceProxy.SessionInitialized += _serviceProxy_SessionInitialized;
			serviceProxy.SessionSigned += _serviceProxy_SessionSigned;
			serviceProxy.SessionOpenCancelled += _serviceProxy_SessionOpenCancelled;
			serviceProxy.SessionClosed += _serviceProxy_SessionClosed;
            serviceProxy.PinCheckVerified += _serviceProxy_PinCheckVerified;
		}
		#endregion
		#endregion
		#region ISessionManager.Events

		#region SessionOpenedEventHandler

		/// <summary>
		    /// 
		    /// </summary>
		    public event SessionOpenedEventHandler SessionOpened;

		#endregion

		#region SessionInitializedEventHandler

		/// <summary>
		    /// 
		    /// </summary>
		    public event SessionInitializedEventHandler SessionInitialized;

		#endregion

		#region SessionOpenCancelledEventHandler

		/// <summary>
		    /// 
		    /// </summary>
		    public event SessionOpenCancelledEventHandler SessionOpenCancelled;

		#endregion

		#region SessionClosedEventHandler

		/// <summary>
		/// 
		/// </summary>
		public event SessionClosedEventHandler SessionClosed;

		#endregion

        #region PinCheckedEventHandler

        /// <summary>
        ///
        /// </summary>
        public event PinCheckedEventHandler PinCheckVerified;

		#endregion

		#endregion
		#region ISessionManager.OpenDetached

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public Guid OpenDetached()
		{
			// With null parameters no Ura value is passed, so the proxy receives null for it.
			return OpenDetached(null);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="parameters"></param>
		/// <returns></returns>
		public Guid OpenDetached(StringDictionary parameters)
		{
			// After disposal the public entry points throw InvocationException instead of silently
			// doing nothing.
			if (_disposed)
			{
				throw new InvocationException("This object is disposed.");
			}

			// The id is returned to the caller right away. The command handler runs later and
			// passes the same id to the proxy call.
			Guid invocationId = Guid.NewGuid();

			string ura = null;

			if (parameters != null)
			{
				// StringDictionary keys are case-insensitive and a missing key yields null, so a
				// dictionary without "Ura" behaves like passing no parameters.
				ura = parameters["Ura"];
			}

			// The invocation service later calls OpenDetachedCommandHandler with this command,
			// using the main proxy as execution info.
			var command = new OpenDetachedSessionCommand(invocationId, OpenDetachedCommandHandler, ura);
			_invocationService.Execute(command, _serviceProxy);

			return invocationId;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="command"></param>
		private void OpenDetachedCommandHandler(OpenDetachedSessionCommand command)
		{
			// The handler can run after Dispose, so it drops the work quietly instead of throwing.
			if (_disposed) return;

            // The entry is stored before the open request goes out. That way
            // SessionOpenedEventCommandHandler and CloseSessionCommandHandler find this session's
            // proxy by id.
            var sessionStoreEntry = new SessionStoreEntry(command.SessionId, _serviceProxy);
			_sessionStore.Store(sessionStoreEntry);

			_serviceProxy.OpenDetachedSession(command.SessionId, command.InvocationId, command.Ura);
		}

		#endregion

		#region ISessionManager.OpenAttached

		/// <summary>
        /// 
        /// </summary>
        /// <param name="pin"></param>
		public Guid OpenAttached(SecureString pin)
		{
			if (_disposed)
			{
				throw new InvocationException("This object is disposed.");
			}

			// The PIN variant always ends up on the shared main proxy; see the else branch of
			// OpenAttachedCommandHandler.
			var invocationId = Guid.NewGuid();

			var command = new OpenAttachedSessionCommand(invocationId, pin, OpenAttachedCommandHandler);
			_invocationService.Execute(command, _serviceProxy);

			return invocationId;
		}

		/// <summary>
        /// 
        /// </summary>
        /// <param name="certificate"></param>
		public Guid OpenAttached(X509Certificate2 certificate)
		{
			if (_disposed)
			{
				throw new InvocationException("This object is disposed.");
			}

			var invocationId = Guid.NewGuid();

			// With a certificate, the handler builds a dedicated proxy for the session instead of
			// using the main one.
			var command = new OpenAttachedSessionCommand(invocationId, certificate, OpenAttachedCommandHandler);
			_invocationService.Execute(command, _serviceProxy);

			return invocationId;
		}
        #endregion

        #region ISessionManager.CheckPin

        /// <summary>
        ///
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="pin"></param>
        public void CheckPin(Guid sessionId, SecureString pin)
        {
            if (_disposed)
            {
                throw new InvocationException("This object is disposed.");
            }

            // No invocation id is created here and nothing is returned. The outcome reaches the
            // host only through the PinCheckVerified event.
            var command = new PinCheckedSessionCommand(sessionId, pin, PinCheckSessionCommandHandler);
            _invocationService.Execute(command, _serviceProxy);
        }

        /// <summary>
        ///
        /// </summary>
        /// <param name="command"></param>
        private void PinCheckSessionCommandHandler(PinCheckedSessionCommand command)
        {
            // Goes through the main proxy, whichever proxy the session was stored with.
            _serviceProxy.CheckPin(command.SessionId, command.InvocationId, command.Pin);
        }
        #endregion

        #region OpenAttachedCommandHandler

        /// <summary>
        /// 
        /// </summary>
        /// <param name="command"></param>
	    private void OpenAttachedCommandHandler(OpenAttachedSessionCommand command)
		{
			if (_disposed) return;

            // Certificate sessions get their own proxy from the factory. It is wired to both the
            // transaction manager and this manager before anything is sent, so its events are not
            // missed. It is also stored, so close and nonce submission for this session go through
            // it.
            if (command.Certificate != null)
            {
                var remoteServiceProxy = _serviceProxyFactory.Construct();
                _transactionManager.InitializeEvents(remoteServiceProxy);
                InitializeEvents(remoteServiceProxy);

                var sessionStoreEntry = new SessionStoreEntry(command.SessionId, remoteServiceProxy);
                _sessionStore.Store(sessionStoreEntry);

                // Same proxy as remoteServiceProxy, reached through the stored entry.
                sessionStoreEntry.ServiceProxy.OpenAttachedSession(command.SessionId, command.InvocationId, command.Certificate);
            }
            else
            {
                // PIN sessions share the main proxy, which is stored for the session id like any
                // other.
                var sessionStoreEntry = new SessionStoreEntry(command.SessionId, _serviceProxy);
                _sessionStore.Store(sessionStoreEntry);
                _serviceProxy.OpenAttachedSession(command.SessionId, command.InvocationId, command.Pin);
            }
		}

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sessionId"></param>
		public void Close(Guid sessionId)
		{
			if (_disposed)
			{
				throw new InvocationException("This object is disposed.");
			}

			// Always closes with reason ApplicationRequested. The command runs against the main
			// proxy, but its handler looks up the proxy stored for the session.
			var command = new CloseSessionCommand(sessionId, CloseSessionCommandHandler, Types.SessionClosedReason.ApplicationRequested);
			_invocationService.Execute(command, _serviceProxy);
		}

		/// <summary>
        /// 
        /// </summary>
        /// <param name="command"></param>
		private void CloseSessionCommandHandler(CloseSessionCommand command)
		{
			if (_disposed) return;

			// Fetch gives null for an unknown id, for example after
			// SessionClosedEventCommandHandler has already removed the entry.
			var sessionStoreEntry = _sessionStore.Fetch(command.SessionId);
			
			//sessionStoreEntry can be null, that's okay, we just won't call close
			if (sessionStoreEntry == null || sessionStoreEntry.ServiceProxy == null) return;

			// Closes through the proxy that opened the session, which is the remote proxy for
			// certificate sessions.
			sessionStoreEntry.ServiceProxy.CloseSession(command.SessionId, command.InvocationId, command.SessionClosedReason);
		}
		#endregion

		#region OnSessionClosed

		/// <summary>
		/// 
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="eventArgs"></param>
		private void _serviceProxy_SessionClosed(object sender, Types.SessionClosedEventArgs eventArgs)
		{
			// The internal reason is translated to the external enum here, before queuing. The
			// follow-up runs through the invocation service with this object as execution info.
			if (_disposed) return;

			var command = new SessionClosedEventCommand
				(
					 eventArgs.SessionId,
					 eventArgs.InvocationId,
					 OutputConverter.ToExternalSessionClosedReason(eventArgs.Reason),
					 SessionClosedEventCommandHandler
				);
			_invocationService.Execute(command, this);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="command"></param>
		private void SessionClosedEventCommandHandler(SessionClosedEventCommand command)
		{
			if (_disposed) return;

			// The store entry is removed before the host is notified. A host handler that looks
			// the session up will no longer find it.
			_sessionStore.Remove(command.SessionId);

			// The missing subscriber is only logged. The null-conditional invoke below still runs
			// and simply does nothing.
			if (SessionClosed == null)
			{
				_logger.LogVerbose($"SessionManager.SessionClosed eventhandler not set. {command.InvocationId}|{command.SessionId}");
			}

			// Exceptions thrown by host handlers are logged and kept away from the invocation
			// service.
			try
			{
				SessionClosed?.Invoke(this, new SessionClosedEventArgs(command.SessionId, command.Reason));
			}
			catch (Exception ex)
			{
				_logger.LogError($"SessionManager.SessionClosed eventhandler exception. {command.InvocationId}|{command.SessionId}{ex.ToString()}");
			}
		}
		#endregion

		#region OnSessionOpenCancelled

		/// <summary>
		/// 
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="eventArgs"></param>
		private void _serviceProxy_SessionOpenCancelled(object sender, Types.SessionOpenCancelledEventArgs eventArgs)
		{
			if (_disposed) return;

			var command = new SessionOpenCancelledEventCommand
				(
					 eventArgs.SessionId,
					 eventArgs.InvocationId,
					 OutputConverter.ToExternalSessionOpenCancelledReason(eventArgs.Reason),
					 SessionOpenCancelledEventCommandHandler
				);
			_invocationService.Execute(command, this);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="command"></param>
		private void SessionOpenCancelledEventCommandHandler(SessionOpenCancelledEventCommand command)
		{
			if (_disposed) return;

			// Handled like a close: the entry is dropped, then SessionOpenCancelled is raised with
			// its exceptions logged.
			_sessionStore.Remove(command.SessionId);

			if (SessionOpenCancelled == null)
			{
				_logger.LogVerbose($"SessionManager.SessionOpenCancelled eventhandler not set. {command.InvocationId}|{command.SessionId}");
			}

			try
			{
				SessionOpenCancelled?.Invoke(this, new SessionOpenCancelledEventArgs(command.SessionId, command.Reason));
			}
			catch (Exception ex)
			{
				_logger.LogError($"SessionManager.SessionOpenCancelled eventhandler exception. {command.InvocationId}|{command.SessionId}{ex.ToString()}");
			}
		}
		#endregion

		#region OnSessionInitialized

		/// <summary>
		/// 
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="eventArgs"></param>
		private void _serviceProxy_SessionInitialized(object sender, Types.SessionInitializedEventArgs eventArgs)
		{
			if (_disposed) return;

			// Carries the server nonce and server time to the handler, which signs them.
			var command = new SessionInitializedEventCommand
				(
					 eventArgs.SessionId,
					 eventArgs.InvocationId,
					 eventArgs.Nonce,
					 eventArgs.ServerDateTime,
					 SessionInitializedEventCommandHandler
				);
			_invocationService.Execute(command, this);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="command"></param>
		private void SessionInitializedEventCommandHandler(SessionInitializedEventCommand command)
		{
			if (_disposed) return;
			try
			{
				// The server's nonce is signed and sent back under a fresh invocation id, through
				// the proxy stored for the session. If this fails, the session is closed and the
				// host gets SessionOpenCancelled before the exception is rethrown.
				var signedNonce = SignNonce(command.Nonce, command.ServerDateTime);
				(_sessionStore.Fetch(command.SessionId)?.ServiceProxy ?? _serviceProxy).SubmitSignedNonce(command.SessionId, Guid.NewGuid(), signedNonce, command.Nonce);
			}
			catch (Exception ex)
			{
				// Close only queues a close command, so the proxy is asked to close later. The
				// cancellation event below is raised directly on this thread.
				Close(command.SessionId);
				// Unlike the other event raises in this class, this one has no try/catch. If a
				// host handler throws here, that exception propagates instead of the original one.
				SessionOpenCancelled?.Invoke(this, new SessionOpenCancelledEventArgs(command.SessionId, SessionOpenCancelledReason.Error));
				throw ex;
			}
		}
		#endregion

		#region OnSessionSigned

		/// <summary>
		/// 
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="eventArgs"></param>
		private void _serviceProxy_SessionSigned(object sender, SessionSignedEventArgs eventArgs)
		{
			if (_disposed) return;

			// Raised once the server has processed the signed nonce; its handler completes
			// initialization for the host.
			var command = new SessionSignedEventCommand
				(
					 eventArgs.SessionId,
					 eventArgs.InvocationId,
					 eventArgs.Nonce,
					 eventArgs.ServerDateTime,
					 SessionSignedEventCommandHandler
				);
			_invocationService.Execute(command, this);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="command"></param>
		private void SessionSignedEventCommandHandler(SessionSignedEventCommand command)
		{
			if (_disposed) return;

			// SessionInitialized is raised here, after the signed nonce has been handled, not when
			// the initialization event first arrives.
			if (SessionInitialized == null)
			{
				_logger.LogVerbose($"SessionManager.SessionInitialized eventhandler not set. {command.InvocationId}|{command.SessionId}");
			}

			try
			{
				// The nonce string is wrapped in the public Nonce type for the host.
				SessionInitialized?.Invoke(this, new SessionInitializedEventArgs(command.SessionId, new Nonce(command.Nonce)));
			}
			catch (Exception ex)
			{
				_logger.LogError($"SessionManager.SessionInitialized eventhandler exception. {command.InvocationId}|{command.SessionId}{ex.ToString()}");
			}
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="nonce"></param>
		/// <param name="serverDateTime"></param>
		/// <returns></returns>
		private string SignNonce(string nonce, DateTime serverDateTime)
		{
			// The base64 nonce is decoded, and a FormatException here makes the caller cancel the
			// session. The decoded bytes become the CMS content; detached is false, so the content
			// is embedded inside the signature.
			var signedCms = new SignedCms(new ContentInfo(Convert.FromBase64String(nonce)), false);
			var cmsSigner = new CmsSigner(_clientCertificate);
			// Only the client's end certificate goes into the signature, not its chain.
			cmsSigner.IncludeOption = X509IncludeOption.EndCertOnly;
			// The signing time uses the server's clock converted to UTC, not the local clock.
			cmsSigner.SignedAttributes.Add(new Pkcs9SigningTime(serverDateTime.ToUniversalTime()));
			signedCms.ComputeSignature(cmsSigner);
			// The result is the DER encoding of the signed message, as base64, which
			// SubmitSignedNonce sends back.
			return Convert.ToBase64String(signedCms.Encode());
		}
		#endregion

		#region OnSessionOpened

		/// <summary>
		/// 
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="args"></param>
		private void _serviceProxy_SessionOpened(object sender, Types.SessionOpenedEventArgs args)
		{
			// There is no disposed check here; the handler does that. The sender is kept as
			// IServiceProxy (null if it is some other type) so that a session unknown to the store
			// can be recorded with the proxy that raised the event.
			var command = new SessionOpenedEventCommand
				(
				args.SessionId, 
				args.InvocationId, 
				args.SecureElement, 
				SessionOpenedEventCommandHandler,
			    sender as IServiceProxy
				);
			_invocationService.Execute(command, this);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="command"></param>
		private void SessionOpenedEventCommandHandler(SessionOpenedEventCommand command)
		{
			if (_disposed) return;

			// The external secure element is built once. Its certificates are filled in below, and
			// the same object is stored and passed to the host.
			var secureElement = OutputConverter.ToExternalSecureElement(command.SecureElement);

			// The entry normally exists from an open handler. If it is missing, it is created with
			// the proxy that raised the event.
			var sessionStoreEntry = _sessionStore.Fetch(command.SessionId);
			if (sessionStoreEntry == null)
			{
                sessionStoreEntry = new SessionStoreEntry(command.SessionId, command.ServiceProxy);
				_sessionStore.Store(sessionStoreEntry);
			}
			sessionStoreEntry.SecureElement = secureElement;

			// Each certificate is checked before the host sees it. Its warnings and parsed fields
			// are written onto the external object, and the warnings are also cached in the
			// session's entry.
			foreach (var certificate in secureElement.Certificates)
			{
				// RawValue is base64: the validator gets the decoded bytes, while the parser gets
				// the string itself together with the internal secure element.
				var warnings = _certificateValidator.Validate(Convert.FromBase64String(certificate.RawValue));
				certificate.Warnings = warnings;
				certificate.ParsedFields = _certificateParser.Parse(certificate.RawValue, command.SecureElement);
				sessionStoreEntry.CertificateWarningsCache.CacheWarningsFor(certificate, warnings);
			}

			if (SessionOpened == null)
			{
				_logger.LogVerbose($"SessionManager.SessionOpened eventhandler not set. {command.InvocationId}|{command.SessionId}");
			}

			try
			{
				SessionOpened?.Invoke(this, new SessionOpenedEventArgs(command.SessionId, secureElement));
			}
			catch (Exception ex)
			{
				_logger.LogError($"SessionManager.SessionOpened eventhandler exception. {command.InvocationId}|{command.SessionId}{ex.ToString()}");
			}
		}
		#endregion

        #region OnPinCheckedVerified

        /// <summary>
        ///
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="eventArgs"></param>
        private void _serviceProxy_PinCheckVerified(object sender, Types.PinCheckedEventArgs eventArgs)
        {
            // Forwards the PIN check result as a command; the only payload is the Verified flag.
            if (_disposed) return;

            var command = new PinCheckedEventCommand
                (
                    eventArgs.SessionId,
                    eventArgs.InvocationId,
                    eventArgs.Verified,
                    PinCheckedEventCommandHandler
                );
            _invocationService.Execute(command, this);
        }

        /// <summary>
        ///
        /// </summary>
        /// <param name="command"></param>
        private void PinCheckedEventCommandHandler(PinCheckedEventCommand command)
        {
            if (_disposed) return;

            // Unlike the other handlers, this one logs nothing when there is no subscriber, but
            // host exceptions are still logged.
            try
            {
                PinCheckVerified?.Invoke(this, new PinCheckedEventArgs(command.SessionId, command.InvocationId, 
                    command.Verified));
            }
            catch (Exception ex)
            {
                _logger.LogError($"SessionManager.PinCheckedEventC eventhandler exception. {command.InvocationId}|{command.SessionId}{ex.ToString()}");
            }
        }
        #endregion

        #region IExecutionInfo
        /// <summary>
		/// 
		/// </summary>
		public bool CanExecute => true;

        /// <summary>
        /// 
        /// </summary>
        public ExecutionMode ExecutionMode => ExecutionMode.Multithreaded;
        #endregion

        #region IDisposable.Dispose
        /// <summary>
        /// 
        /// </summary>
        public void Dispose()
		{
			// Only sets the flag. Event subscriptions, stored sessions and proxies are left in
			// place.
			_disposed = true;
		}
		#endregion
	}
}

/*
 * Passes transaction events from service proxies to the host and submits signed data for a
 * session. The two internal proxy event handlers wrap each event in a command that the invocation
 * service runs with this object as execution info. Their command handlers raise
 * TransactionCancelled or TransactionSubmitted and discard any exception from host handlers.
 * Submit converts the signed data bag to its internal form and runs a submit command against the
 * proxy SessionClient returns for the session.
 */
using System;
using System.Linq;
using System.Security;
using Nl.Lanmero.Cid.Client.Sdk.Core.Commands;
using Nl.Lanmero.Cid.Client.Sdk.Core.Conversion;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;

namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
	/// <summary>
	/// 
	/// </summary>
	internal sealed class TransactionClient :
		ITransactionClient,
		IDisposable,
		IExecutionInfo
	{
		#region Private fields
		private readonly InvocationService _invocationService;
		private readonly ILogger _logger;
		/// <summary>
		/// Set by Dispose. Submit throws when it is set; the handlers return without work.
		/// </summary>
		private bool _disposed;
		#endregion

		#region Constructors

		/// <summary>
		/// 
		/// </summary>
		internal TransactionClient(InvocationService invocationService, ILogger logger)
		{
			_invocationService = invocationService;
			_logger = logger;
		}
		#endregion

		/// <summary>
		/// Set after construction and required before Submit runs. Both Submit and its handler use
		/// it to find each session's proxy.
		/// </summary>
		internal SessionClient SessionClient { get; set; }

		#region ITransactionClient.Events

		#region TransactionCancelledEventHandler

		/// <summary>
		    /// 
		    /// </summary>
		    public event TransactionCancelledEventHandler TransactionCancelled;

		#endregion

		#region OnTransactionCancelled

		/// <summary>
		/// 
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="eventArgs"></param>
		internal void _serviceProxy_TransactionCancelled(object sender, Types.TransactionCancelledEventArgs eventArgs)
		{
			if (_disposed) return;

			// The cancellation args carry no invocation id, so a fresh one is made for the
			// command.
			var command = new SignTransactionCancelledEventCommand
				(
					 eventArgs.SessionId,
					 eventArgs.TransactionId,
					 Guid.NewGuid(),
                     OutputConverter.ToExternalTransactionCancellReason(eventArgs.Reason),
					 SignTransactionCancelledEventCommandHandler
				);
			_invocationService.Execute(command, this);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="command"></param>
		private void SignTransactionCancelledEventCommandHandler(SignTransactionCancelledEventCommand command)
		{
			if (_disposed) return;

			// Exceptions from host handlers are discarded without logging.
			try
			{
				TransactionCancelled?.Invoke(this, new TransactionCancelledEventArgs(command.SessionId, command.TransactionId, command.Reason));
			}
			catch
			{
			}
		}
		#endregion

		#region TransactionSubmittedEventHandler

		/// <summary>
		    /// 
		    /// </summary>
        public event TransactionSubmittedEventHandler TransactionSubmitted;

		#endregion

		#region OnTransactionSubmitted

		/// <summary>
		/// 
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="eventArgs"></param>
		internal void _serviceProxy_TransactionSubmitted(object sender, Types.TransactionSubmittedEventArgs eventArgs)
		{
			if (_disposed) return;

			// The request bag stays in its internal form until the handler converts it at raise
			// time.
			var command = new SignTransactionSubmittedEventCommand(
					 eventArgs.SessionId,
					 eventArgs.InvocationId,
					 eventArgs.TransactionId,
					 eventArgs.SignDataRequestBag,
					 SignTransactionSubmittedEventCommandHandler
				);
			_invocationService.Execute(command, this);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="command"></param>
		private void SignTransactionSubmittedEventCommandHandler(SignTransactionSubmittedEventCommand command)
		{
			if (_disposed) return;

			try
			{
				// The conversion sits inside the try, so a failed conversion is swallowed along
				// with handler exceptions and no event reaches the host.
				TransactionSubmitted?.Invoke(this, new TransactionSubmittedEventArgs(command.SessionId, command.TransactionId, OutputConverter.ToExternalSignDataRequestBag(command.SignDataRequestBag)));
			}
			catch
			{
			}
		}
		#endregion

		#endregion
		#region ITransactionClient.Submit

		/// <summary>
		/// 
		/// </summary>
		/// <param name="signedDataBag"></param>
		public void Submit(Guid sessionId, SignedDataBag signedDataBag)
		{
            if (_disposed)
			{
				throw new InvocationException("This object is disposed.");
			}

			// signedDataBag must not be null, because its TransactionId is read here. The bag is
			// converted to its internal form before queuing.
			var command = new SubmitSignedDataCommand(sessionId, signedDataBag.TransactionId, InputConverter.ToInternalSignedDataBag(signedDataBag), SubmitSignedDataCommandHandler);
			// This proxy serves only as execution info; the handler looks the proxy up again when
			// it runs.
			var proxy = SessionClient.GetProxy(sessionId);
			_invocationService.Execute(command, proxy);
		}

		private void SubmitSignedDataCommandHandler(SubmitSignedDataCommand command)
		{
			if (_disposed) return;

			// The whole submission is dropped silently, with no event or exception, when the bag
			// is null or any value has null or empty Data. For example, a bag with two values
			// where one has Data "" sends nothing.
			if (command.SignedDataBag == null || command.SignedDataBag.Values.Any(p => string.IsNullOrEmpty(p.Data))) return;

			var sessionProxy = SessionClient.GetProxy(command.SessionId);
			// Sends through the session's current proxy, with the command's own invocation id.
			sessionProxy.SubmitSignedBag(command.SessionId, command.InvocationId, command.TransactionId, command.SignedDataBag);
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
			// Only sets the flag; host subscriptions to the events stay attached.
			_disposed = true;
		}
		#endregion
	}
}

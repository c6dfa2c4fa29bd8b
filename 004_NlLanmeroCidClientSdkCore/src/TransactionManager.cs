/*
 * Drives signing transactions through a chain of commands run by the invocation service, each
 * command carrying a delegate back to a handler in this class. A session-based Sign first checks
 * the session store. If the session is unknown, the request is parked in the sign-request store as
 * WaitingForSession and the proxy is asked to retrieve the session; the SessionRetrieved or
 * RetrieveSessionCancelled events later resume or cancel the parked requests. Prepared requests
 * are checked against the session's secure element, shaped by a profile assembler, stored as
 * WaitingForSigning and submitted, and the proxy's TransactionFinished event routes the signed
 * result to an assemble handler that validates it and raises TransactionActionFinished. Failure
 * paths end in a cancelled-event command that raises TransactionActionCancelled, and a disposed
 * flag makes guarded handlers return early.
 */
using Nl.Lanmero.Cid.Client.Sdk.Core.Assemblers;
using Nl.Lanmero.Cid.Client.Sdk.Core.Commands;
using Nl.Lanmero.Cid.Client.Sdk.Core.Conversion;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;
using Nl.Lanmero.Cid.Client.Sdk.Core.Store;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;
using Nl.Lanmero.Cid.Client.Sdk.Core.Validators;
using Nl.Lanmero.Cid.Client.Sdk.Options;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
	/// <summary>
	/// Acts as its own IExecutionInfo, so commands executed with this manager use the settings at
	/// the end of the class; sign commands are passed the service proxy in that position instead.
	/// </summary>
	internal sealed class TransactionManager : ITransactionManager, IExecutionInfo
	{
		private readonly IServiceProxy _serviceProxy;
		private readonly InvocationService _invocationService;
		/// <summary>
		/// Keyed by profile name; preparation and assembly look up a request's assembler here.
		/// </summary>
		private readonly Dictionary<string, IAssembler> _assemblers;
		/// <summary>
		/// Holds requests between steps, as WaitingForSession while a session is retrieved and as
		/// WaitingForSigning once submitted; entries are removed by transaction id.
		/// </summary>
		private readonly ISignRequestBagStore _signRequestBagStore;
		/// <summary>
		/// Sessions by id, each carrying its secure element, the proxy that serves it and a cache
		/// of certificate warnings.
		/// </summary>
		private readonly ISessionStore _sessionStore;
		private readonly ICertificateValidator _certificateValidator;
		/// <summary>
		/// Keyed by the request's hash algorithm string; a missing entry cancels assembly with
		/// Error.
		/// </summary>
		private readonly Dictionary<string, ISignatureValidator> _signatureValidators;
		private readonly ILogger _logger;
		/// <summary>
		/// Set only by Dispose; afterwards the public Sign methods throw and guarded handlers
		/// return without raising events.
		/// </summary>
		private bool _disposed;

		/// <summary>
		/// Hooks the proxy events first; the remaining dependencies are only stored.
		/// </summary>
		internal TransactionManager(IServiceProxy serviceProxy, InvocationService invocationService, Dictionary<string, IAssembler> assemblers, ISignRequestBagStore signRequestBagStore, ISessionStore sessionStore, ICertificateValidator certificateValidator, Dictionary<string, ISignatureValidator> signatureValidators, ILogger logger)
		{
			_serviceProxy = serviceProxy;

			InitializeEvents(_serviceProxy);

			_invocationService = invocationService;
			_assemblers = assemblers;
			_signRequestBagStore = signRequestBagStore;
			_sessionStore = sessionStore;
			_certificateValidator = certificateValidator;
			_signatureValidators = signatureValidators;
			_logger = logger;
		}

		/// <summary>
		/// Wires the four proxy events to the handlers below; calling it again for the same proxy
		/// subscribes each handler a second time.
		/// </summary>
		internal void InitializeEvents(IServiceProxy serviceProxy)
		{
			serviceProxy.TransactionCancelled += new Types.TransactionCancelledEventHandler(_serviceProxy_TransactionCancelled);
			serviceProxy.TransactionFinished += new Types.TransactionFinishedEventHandler(_serviceProxy_TransactionFinished);
			serviceProxy.SessionRetrieved += new Types.SessionRetrievedEventHandler(_serviceProxy_SessionRetrieved);
			serviceProxy.RetrieveSessionCancelled += new Types.SessionRetrieveCancelledEventHandler(_serviceProxy_RetrieveSessionCancelled);
		}

		/// <summary>
		/// Raised from SignTransactionCancelledEventCommandHandler for every cancellation, whether
		/// it comes from validation in this class or from the proxy.
		/// </summary>
		public event TransactionCancelledEventHandler TransactionActionCancelled;

		/// <summary>
		/// Raised once a signed result has been assembled; user-based transactions carry null
		/// certificate warnings.
		/// </summary>
		public event TransactionFinishedEventHandler TransactionActionFinished;
		
		/// <summary>
		/// Returns a new Guid at once after handing it to the command; the outcome arrives later
		/// through the two events. Throws InvocationException after Dispose.
		/// </summary>
		public Guid Sign(Guid sessionId, SignDataRequestBag signDataRequestBag)
		{
			if (_disposed)
			{
				throw new InvocationException("This object is disposed.");
			}

			var invocationId = Guid.NewGuid();
			// The public bag is converted to the internal form once, here; all later steps work on
			// the internal bag.
			var command = new FetchSessionCommand(sessionId, invocationId, InputConverter.ToInternalSignDataRequestBag(signDataRequestBag), new FetchSessionCommand.FetchSessionDelegate(FetchSessionCommandHandler));

			_invocationService.Execute(command, this);

			return invocationId;
		}

		/// <summary>
		/// Either prepares straight away for a known session or parks the request until the proxy
		/// retrieves the session.
		/// </summary>
		private void FetchSessionCommandHandler(FetchSessionCommand command)
		{
			if (_disposed)
			{
				return;
			}

			if (_sessionStore.Contains(command.SessionId))
			{
				PrepareSignDataRequestCommand prepareCommand = new PrepareSignDataRequestCommand(command.SessionId, command.TransactionId, command.SignDataRequestBag, new PrepareSignDataRequestCommand.PrepareSignDataRequestDelegate(PrepareSessionRelatedTransactionRequestDataCommandHandler));

				_invocationService.Execute(prepareCommand, this);
			}
			else
			{
				// Parked as WaitingForSession so the session-retrieved and retrieve-cancelled
				// handlers can find it by session id and status.
				SignRequestBagStoreEntry storeEntry = new SignRequestBagStoreEntry(command.SessionId, command.TransactionId, command.SignDataRequestBag, SignRequestBagStoreEntryStatus.WaitingForSession);

				_signRequestBagStore.Store(storeEntry);

				// Each request for a still-unknown session triggers its own retrieval call; the
				// retrieved handler then resumes all waiting entries for that session.
				_serviceProxy.RetrieveSession(command.SessionId, command.InvocationId);
			}

			return;
		}

		/// <summary>
		/// No session or secure element is involved: the request goes straight to preparation by
		/// user name, skipping profile assembly and signature checks.
		/// </summary>
		public Guid Sign(string signerUserName, SignDataRequestBag signDataRequestBag)
		{
			if (_disposed)
			{
				throw new InvocationException("This object is disposed.");
			}

			var invocationId = Guid.NewGuid();
			var command = new PrepareSignDataRequestCommand(signerUserName, invocationId, InputConverter.ToInternalSignDataRequestBag(signDataRequestBag), new PrepareSignDataRequestCommand.PrepareSignDataRequestDelegate(PrepareUserRelatedTransactionRequestDataCommandHandler));

			_invocationService.Execute(command, this);

			return invocationId;
		}

		/// <summary>
		/// Runs checks in a fixed order, each ending with a cancelled event and a return: missing
		/// bag or empty data (Error), unknown profile (IncorrectProfile), no session
		/// (SessionNotOpen), then four Unsupported cases against the secure element. Any exception
		/// is caught and reported as Error; for example, a null Content makes the Values access
		/// throw and lands in the catch.
		/// </summary>
		private void PrepareSessionRelatedTransactionRequestDataCommandHandler(PrepareSignDataRequestCommand command)
		{
			try
			{
				if (_disposed)
				{
					return;
				}

				// One empty Data item among many is enough to cancel the whole bag.
				if (command.SignDataRequestBag == null || command.SignDataRequestBag.Content.Values.Any(p => string.IsNullOrEmpty(p.Data)))
				{
					SignTransactionCancelledEventCommand eventCommand = new SignTransactionCancelledEventCommand(command.SessionId, command.TransactionId, command.TransactionId, TransactionCancelledReason.Error, new SignTransactionCancelledEventCommand.SignTransactionCancelledEventDelegate(SignTransactionCancelledEventCommandHandler));

					_invocationService.Execute(eventCommand, this);

					return;
				}

				// A profile key that is present but maps to a null assembler is treated like a
				// missing key.
				if (!_assemblers.TryGetValue(command.SignDataRequestBag.Profile, out var assembler) || assembler == null)
				{
					SignTransactionCancelledEventCommand eventCommand = new SignTransactionCancelledEventCommand(command.SessionId, command.TransactionId, command.TransactionId, TransactionCancelledReason.IncorrectProfile, new SignTransactionCancelledEventCommand.SignTransactionCancelledEventDelegate(SignTransactionCancelledEventCommandHandler));

					_invocationService.Execute(eventCommand, this);

					return;
				}

				var storeEntry = _sessionStore.Fetch(command.SessionId);

				if (storeEntry == null)
				{
					SignTransactionCancelledEventCommand eventCommand = new SignTransactionCancelledEventCommand(command.SessionId, command.TransactionId, command.TransactionId, TransactionCancelledReason.SessionNotOpen, new SignTransactionCancelledEventCommand.SignTransactionCancelledEventDelegate(SignTransactionCancelledEventCommandHandler));

					_invocationService.Execute(eventCommand, this);

					return;
				}

				// Only checked when the filter asks for NonRepudiation; the secure element must
				// then offer a certificate for that usage.
				if (command.SignDataRequestBag.RequestOptions.SignatureOptions.CertificateFilter.CertificateKeyUsageFilter.HasFlag(CertificateKeyUsageFilter.NonRepudiation) && storeEntry.SecureElement.SelectCertificate(CertificateKeyUsageFilter.NonRepudiation) == null)
				{
					SignTransactionCancelledEventCommand eventCommand = new SignTransactionCancelledEventCommand(command.SessionId, command.TransactionId, command.TransactionId, TransactionCancelledReason.Unsupported, new SignTransactionCancelledEventCommand.SignTransactionCancelledEventDelegate(SignTransactionCancelledEventCommandHandler));

					_invocationService.Execute(eventCommand, this);

					return;
				}

				// Exact string comparison: a mobile secure element with this hash algorithm is
				// cancelled as Unsupported.
				if (command.SignDataRequestBag.HashAlgorithm == "sha-1" && storeEntry.SecureElement.IsMobile)
				{
					SignTransactionCancelledEventCommand eventCommand = new SignTransactionCancelledEventCommand(command.SessionId, command.TransactionId, command.TransactionId, TransactionCancelledReason.Unsupported, new SignTransactionCancelledEventCommand.SignTransactionCancelledEventDelegate(SignTransactionCancelledEventCommandHandler));

					_invocationService.Execute(eventCommand, this);

					return;
				}

				// Mobile secure elements accept a single content item only; two or more items
				// cancel as Unsupported.
				if (command.SignDataRequestBag.Content.Count > 1 && storeEntry.SecureElement.IsMobile)
				{
					SignTransactionCancelledEventCommand eventCommand = new SignTransactionCancelledEventCommand(command.SessionId, command.TransactionId, command.TransactionId, TransactionCancelledReason.Unsupported, new SignTransactionCancelledEventCommand.SignTransactionCancelledEventDelegate(SignTransactionCancelledEventCommandHandler));

					_invocationService.Execute(eventCommand, this);

					return;
				}

				// The profile named here requires a secure element with IsUzi set.
				if (command.SignDataRequestBag.Profile == "token-1" && storeEntry.SecureElement.IsUzi == false)
				{
					SignTransactionCancelledEventCommand eventCommand = new SignTransactionCancelledEventCommand(command.SessionId, command.TransactionId, command.TransactionId, TransactionCancelledReason.Unsupported, new SignTransactionCancelledEventCommand.SignTransactionCancelledEventDelegate(SignTransactionCancelledEventCommandHandler));

					_invocationService.Execute(eventCommand, this);

					return;
				}

				// Writes into the request options in place before the assembler sees them, so the
				// entry stored below, which holds the same bag object, carries the flag too.
				if (storeEntry.SecureElement.IsMobile)
				{
					command.SignDataRequestBag.RequestOptions.SignatureOptions.PropertyBag["qualified"] = "true";
				}

				Types.SignDataRequestBag signRequestBag = null;
				// The assembler gets the certificate chosen by the request's key-usage filter,
				// decoded from base64. If SelectCertificate returns null, the RawValue access
				// throws and the catch reports Error.
				signRequestBag = assembler.Prepare(command.SignDataRequestBag, Convert.FromBase64String(storeEntry.SecureElement.SelectCertificate(command.SignDataRequestBag.RequestOptions.SignatureOptions.CertificateFilter.CertificateKeyUsageFilter).RawValue));

				// The stored entry keeps the request bag rather than the prepared bag, because the
				// assemble step reads the original data, options and hash algorithm from it.
				SignRequestBagStoreEntry signRequestStoreEntry = new SignRequestBagStoreEntry(command.SessionId, command.TransactionId, command.SignDataRequestBag, SignRequestBagStoreEntryStatus.WaitingForSigning);
				_signRequestBagStore.Store(signRequestStoreEntry);

				var signCommand = new SignTransactionCommand(command.SessionId, command.TransactionId, signRequestBag, new SignTransactionCommand.SignDelegate(SignCommandHandler));

				// The sign command is executed with the service proxy as its execution info,
				// unlike the event commands, which use this manager.
				_invocationService.Execute(signCommand, _serviceProxy);
			}
			catch (Exception ex)
			{
				// The cancel is raised before logging; the logged JSON is the command as it stood
				// when the exception occurred.
				SignTransactionCancelledEventCommand eventCommand = new SignTransactionCancelledEventCommand(command.SessionId, command.TransactionId, command.TransactionId, TransactionCancelledReason.Error, new SignTransactionCancelledEventCommand.SignTransactionCancelledEventDelegate(SignTransactionCancelledEventCommandHandler));

				_invocationService.Execute(eventCommand, this);

				_logger.LogError("Unexpected exception while preparing, command: " + command.GetType().Name + " | " + command.ToJson(), ex);
			}
		}

		/// <summary>
		/// Takes the stored request out of the store first, so a second finished event for the same
		/// transaction finds nothing and cancels with Error.
		/// </summary>
		private void AssembleSessionRelatedTransactionSignedDataCommandHandler(AssembleSignedDataCommand command)
		{
			try
			{
				if (_disposed)
				{
					return;
				}

				_signRequestBagStore.Remove(command.TransactionId, out var signRequestStoreEntry);

				if (signRequestStoreEntry == null)
				{
					SignTransactionCancelledEventCommand eventCommand = new SignTransactionCancelledEventCommand(command.SessionId, command.TransactionId, command.TransactionId, TransactionCancelledReason.Error, new SignTransactionCancelledEventCommand.SignTransactionCancelledEventDelegate(SignTransactionCancelledEventCommandHandler));

					_invocationService.Execute(eventCommand, this);

					_logger.LogError("Could not retrieve original request while assembling, command: " + command.GetType().Name + " | " + command.ToJson());

					return;
				}

				var storeEntry = _sessionStore.Fetch(command.SessionId);

				if (storeEntry == null)
				{
					SignTransactionCancelledEventCommand eventCommand = new SignTransactionCancelledEventCommand(command.SessionId, command.TransactionId, command.TransactionId, TransactionCancelledReason.SessionNotOpen, new SignTransactionCancelledEventCommand.SignTransactionCancelledEventDelegate(SignTransactionCancelledEventCommandHandler));

					_invocationService.Execute(eventCommand, this);

					return;
				}

				// Only the first content item is used for the signature check: its base64 data is
				// the signed input, and its ReferenceId picks the matching signature.
				var originalRequest = signRequestStoreEntry.SignDataRequestBag.Content.Values.FirstOrDefault();

				if (string.IsNullOrEmpty(originalRequest?.Data))
				{
					SignTransactionCancelledEventCommand eventCommand = new SignTransactionCancelledEventCommand(command.SessionId, command.TransactionId, command.TransactionId, TransactionCancelledReason.Error, new SignTransactionCancelledEventCommand.SignTransactionCancelledEventDelegate(SignTransactionCancelledEventCommandHandler));

					_invocationService.Execute(eventCommand, this);

					_logger.LogError("Unexpected empty original data while assembling, command: " + command.GetType().Name + " | " + command.ToJson());

					return;
				}

				// OriginalProfile wins when set, otherwise Profile is used; with OriginalProfile
				// empty and Profile "x", the "x" assembler is chosen.
				var profile = string.IsNullOrEmpty(signRequestStoreEntry.SignDataRequestBag.RequestOptions.OriginalProfile) ? signRequestStoreEntry.SignDataRequestBag.RequestOptions.Profile : signRequestStoreEntry.SignDataRequestBag.RequestOptions.OriginalProfile;
				// The lookup result is not checked; a null assembler makes the Assemble call below
				// throw, which ends in the catch as Error.
				_assemblers.TryGetValue(profile, out var assembler);

				var originalData = Convert.FromBase64String(originalRequest.Data);

				var signedData = command.SignedDataBag.Values.FirstOrDefault(p => p.ReferenceId == originalRequest.ReferenceId);

				if (signedData == null)
				{
					SignTransactionCancelledEventCommand eventCommand = new SignTransactionCancelledEventCommand(command.SessionId, command.TransactionId, command.TransactionId, TransactionCancelledReason.Error, new SignTransactionCancelledEventCommand.SignTransactionCancelledEventDelegate(SignTransactionCancelledEventCommandHandler));

					_invocationService.Execute(eventCommand, this);

					_logger.LogError("Unexpected empty signed data while assembling, command: " + command.GetType().Name + " | " + command.ToJson());

					return;
				}

				var signature = Convert.FromBase64String(signedData.Data);

				// Validators are picked by the hash algorithm stored with the original request.
				_signatureValidators.TryGetValue(signRequestStoreEntry.SignDataRequestBag.HashAlgorithm, out var signatureValidator);

				if (signatureValidator == null)
				{
					SignTransactionCancelledEventCommand eventCommand = new SignTransactionCancelledEventCommand(command.SessionId, command.TransactionId, command.TransactionId, TransactionCancelledReason.Error, new SignTransactionCancelledEventCommand.SignTransactionCancelledEventDelegate(SignTransactionCancelledEventCommandHandler));

					_invocationService.Execute(eventCommand, this);

					return;
				}

				// With a disabled validator the signature is not compared against the original
				// data before assembly.
				if (signatureValidator.Enabled)
				{
					// Verifies the signature over the decoded original data, using the certificate
					// picked by the same key-usage filter as during preparation.
					if (!signatureValidator.IsValid(originalData, Convert.FromBase64String(storeEntry.SecureElement.SelectCertificate(signRequestStoreEntry.SignDataRequestBag.RequestOptions.SignatureOptions.CertificateFilter.CertificateKeyUsageFilter).RawValue), signature))
					{
						SignTransactionCancelledEventCommand eventCommand = new SignTransactionCancelledEventCommand(command.SessionId, command.TransactionId, command.TransactionId, TransactionCancelledReason.IncorrectSignature, new SignTransactionCancelledEventCommand.SignTransactionCancelledEventDelegate(SignTransactionCancelledEventCommandHandler));

						_invocationService.Execute(eventCommand, this);

						return;
					}
				}

				Types.SignedDataBag signedDataBag = null;
				signedDataBag = assembler.Assemble(command.SignedDataBag, signRequestStoreEntry.SignDataRequestBag, Convert.FromBase64String(storeEntry.SecureElement.SelectCertificate(signRequestStoreEntry.SignDataRequestBag.RequestOptions.SignatureOptions.CertificateFilter.CertificateKeyUsageFilter).RawValue));

				var stopWatch = new System.Diagnostics.Stopwatch();
				stopWatch.Start();

				var certificate = storeEntry.SecureElement.SelectCertificate(signRequestStoreEntry.SignDataRequestBag.RequestOptions.SignatureOptions.CertificateFilter.CertificateKeyUsageFilter);
				// Warnings are cached per certificate on the session entry, so the certificate
				// validator runs once per certificate per session; a cached empty result is
				// reused, and only null triggers validation.
				var certificateWarnings = storeEntry.CertificateWarningsCache.GetWarningsFor(certificate);
				if (certificateWarnings == null)
				{
					certificateWarnings = _certificateValidator.Validate(certificate.RawValue);
					storeEntry.CertificateWarningsCache.CacheWarningsFor(certificate, certificateWarnings);
				}

				stopWatch.Stop();

				// The signed bag is converted back to the public form, and the warnings are copied
				// into a list.
				var finishedEventCommand = new SignTransactionFinishedEventCommand(command.SessionId, command.TransactionId, command.InvocationId, Nl.Lanmero.Cid.Client.Sdk.Core.Conversion.OutputConverter.ToExternalSignedDataBag(signedDataBag), certificateWarnings.ToList(), new SignTransactionFinishedEventCommand.SignTransactionFinishedEventDelegate(SignTransactionFinishedEventCommandHandler));

				_invocationService.Execute(finishedEventCommand, this);
			}
			catch (Exception ex)
			{
				SignTransactionCancelledEventCommand eventCommand = new SignTransactionCancelledEventCommand(command.SessionId, command.TransactionId, command.TransactionId, TransactionCancelledReason.Error, new SignTransactionCancelledEventCommand.SignTransactionCancelledEventDelegate(SignTransactionCancelledEventCommandHandler));

				_invocationService.Execute(eventCommand, this);

				_logger.LogError("Unexpected exception while assembling, command: " + command.GetType().Name + " | " + command.ToJson(), ex);
			}
		}

		/// <summary>
		/// Cancels with UnknownSigner on a missing user name, then applies the same empty-data
		/// check as the session path; no assembler or secure-element checks run.
		/// </summary>
		private void PrepareUserRelatedTransactionRequestDataCommandHandler(PrepareSignDataRequestCommand command)
		{
			if (_disposed)
			{
				return;
			}

			if (string.IsNullOrEmpty(command.UserName))
			{
				SignTransactionCancelledEventCommand eventCommand = new SignTransactionCancelledEventCommand(command.SessionId, command.TransactionId, command.TransactionId, TransactionCancelledReason.UnknownSigner, new SignTransactionCancelledEventCommand.SignTransactionCancelledEventDelegate(SignTransactionCancelledEventCommandHandler));

				_invocationService.Execute(eventCommand, this);

				return;
			}

			if (command.SignDataRequestBag == null || command.SignDataRequestBag.Content.Values.Any(p => string.IsNullOrEmpty(p.Data)))
			{
				SignTransactionCancelledEventCommand eventCommand = new SignTransactionCancelledEventCommand(command.SessionId, command.TransactionId, command.TransactionId, TransactionCancelledReason.Error, new SignTransactionCancelledEventCommand.SignTransactionCancelledEventDelegate(SignTransactionCancelledEventCommandHandler));

				_invocationService.Execute(eventCommand, this);

				return;
			}

			// The bag goes to signing unchanged, without profile assembly.
			SignTransactionCommand signCommand = new SignTransactionCommand(command.UserName, command.TransactionId, command.SignDataRequestBag, new SignTransactionCommand.SignDelegate(SignCommandHandler));

			_invocationService.Execute(signCommand, _serviceProxy);
		}

		/// <summary>
		/// Passes the signed bag through with null certificate warnings; no stored request,
		/// signature validation or assembler is involved.
		/// </summary>
		private void AssembleUserRelatedTransactionSignedDataCommandHandler(AssembleSignedDataCommand command)
		{
			var finishedEventCommand = new SignTransactionFinishedEventCommand(command.SessionId, command.TransactionId, command.InvocationId, Nl.Lanmero.Cid.Client.Sdk.Core.Conversion.OutputConverter.ToExternalSignedDataBag(command.SignedDataBag), null, new SignTransactionFinishedEventCommand.SignTransactionFinishedEventDelegate(SignTransactionFinishedEventCommandHandler));

			_invocationService.Execute(finishedEventCommand, this);
		}

		/// <summary>
		/// Routes by the identity the command carries: a non-empty session id submits through the
		/// proxy stored with that session, otherwise a user name submits through the manager's own
		/// proxy, and with neither the transaction is cancelled as SessionNotOpen.
		/// </summary>
		private void SignCommandHandler(SignTransactionCommand command)
		{
			if (command.SessionId != Guid.Empty)
			{
				var storeEntry = _sessionStore.Fetch(command.SessionId);

				if (storeEntry == null)
				{
					var eventCommand = new SignTransactionCancelledEventCommand(command.SessionId, command.TransactionId, command.TransactionId, TransactionCancelledReason.SessionNotOpen, new SignTransactionCancelledEventCommand.SignTransactionCancelledEventDelegate(SignTransactionCancelledEventCommandHandler));

					// The WaitingForSigning entry is dropped, since the request can no longer
					// reach assembly.
					_signRequestBagStore.Remove(command.TransactionId);

					_invocationService.Execute(eventCommand, this);

					return;
				}

				// Uses the session's own proxy, recorded from the event sender when the session
				// was retrieved, rather than _serviceProxy.
				storeEntry.ServiceProxy.SubmitBag(command.SessionId, command.InvocationId, command.TransactionId, command.SignDataRequestBag);

				return;
			}
			else if (!string.IsNullOrEmpty(command.SignerUserName))
			{
				_serviceProxy.SubmitBag(command.SignerUserName, command.InvocationId, command.TransactionId, command.SignDataRequestBag);

				return;
			}
		
			var cancelledEvenCommand = new SignTransactionCancelledEventCommand(command.SessionId, command.TransactionId, command.TransactionId, TransactionCancelledReason.SessionNotOpen, new SignTransactionCancelledEventCommand.SignTransactionCancelledEventDelegate(SignTransactionCancelledEventCommandHandler));

			_invocationService.Execute(cancelledEvenCommand, this);
		}

		private void _serviceProxy_TransactionFinished(object sender, Types.TransactionFinishedEventArgs args)
		{
			if (_disposed)
			{
				return;
			}

			AssembleSignedDataCommand command;

			// An empty session id marks a user-based transaction and selects the pass-through
			// assemble handler; any other id goes through full validation.
			if (args.SessionId == Guid.Empty)
			{
				command = new AssembleSignedDataCommand(args.SessionId, args.TransactionId, args.SignedDataBag, new AssembleSignedDataCommand.AssembleSignedDataDelegate(AssembleUserRelatedTransactionSignedDataCommandHandler));
			}
			else
			{
				command = new AssembleSignedDataCommand(args.SessionId, args.TransactionId, args.SignedDataBag, new AssembleSignedDataCommand.AssembleSignedDataDelegate(AssembleSessionRelatedTransactionSignedDataCommandHandler));
			}

			_invocationService.Execute(command, this);
		}

		private void SignTransactionFinishedEventCommandHandler(SignTransactionFinishedEventCommand command)
		{
			if (_disposed)
			{
				return;
			}

			// With no subscriber, the result is only logged at verbose level.
			if (TransactionActionFinished == null)
			{
				_logger.LogVerbose(string.Format("TransactionManager.SignTransactionFinishedEvent eventhandler not set. {0}|{1}|{2}", command.InvocationId, command.SessionId, command.TransactionId));
			}
			// Subscriber exceptions are logged and swallowed so that they do not propagate back
			// into the invocation service.
			try
			{
				TransactionActionFinished?.Invoke(this, new TransactionFinishedEventArgs(command.SessionId, command.TransactionId, command.SignedDataBag, command.CertificateWarnings));
			}
			catch (Exception ex)
			{
				_logger.LogError(string.Format("TransactionManager.TransactionActionFinished eventhandler exception. {0}|{1}|{2}|{3}", command.InvocationId, command.SessionId, command.TransactionId, ex.ToString()));
			}
		}

		private void _serviceProxy_TransactionCancelled(object sender, Types.TransactionCancelledEventArgs eventArgs)
		{
			if (_disposed)
			{
				return;
			}

			// Proxy-originated cancellations get a fresh Guid in the invocation-id position, and
			// their reason is mapped to the public enum.
			var command = new SignTransactionCancelledEventCommand(eventArgs.SessionId, eventArgs.TransactionId, Guid.NewGuid(), Nl.Lanmero.Cid.Client.Sdk.Core.Conversion.OutputConverter.ToExternalTransactionCancellReason(eventArgs.Reason), new SignTransactionCancelledEventCommand.SignTransactionCancelledEventDelegate(SignTransactionCancelledEventCommandHandler));

			_invocationService.Execute(command, this);
		}

		private void SignTransactionCancelledEventCommandHandler(SignTransactionCancelledEventCommand command)
		{
			if (_disposed)
			{
				return;
			}

			// Same pattern as the finished handler: a verbose log when nobody subscribes, and
			// subscriber exceptions are logged and swallowed.
			if (TransactionActionCancelled == null)
			{
				_logger.LogVerbose(string.Format("TransactionManager.TransactionActionCancelled eventhandler not set. {0}|{1}|{2}", command.InvocationId, command.SessionId, command.TransactionId));
			}
			try
			{
				TransactionActionCancelled?.Invoke(this, new TransactionCancelledEventArgs(command.SessionId, command.TransactionId, command.Reason));
			}
			catch (Exception ex)
			{
				_logger.LogError(string.Format("TransactionManager.TransactionActionCancelled eventhandler exception. {0}|{1}|{2}|{3}", command.InvocationId, command.SessionId, command.TransactionId, ex.ToString()));
			}
		}

		/// <summary>
		/// Cancels every request parked for this session with SessionNotOpen, removing each one
		/// from the store before raising its event.
		/// </summary>
		private void _serviceProxy_RetrieveSessionCancelled(object sender, SessionRetrieveCancelledEventArgs eventArgs)
		{
			if (_disposed)
			{
				return;
			}

			foreach (var signRequestStoreEntry in _signRequestBagStore.Items.Where(p => p.SessionId == eventArgs.SessionId && p.Status == SignRequestBagStoreEntryStatus.WaitingForSession))
			{
				// Disposal can happen between entries; any remaining entries are then left in the
				// store.
				if (_disposed)
				{
					return;
				}

				_signRequestBagStore.Remove(signRequestStoreEntry.TransactionId);

				var cancelledEvenCommand = new SignTransactionCancelledEventCommand(eventArgs.SessionId, signRequestStoreEntry.TransactionId, eventArgs.InvocationId, TransactionCancelledReason.SessionNotOpen, new SignTransactionCancelledEventCommand.SignTransactionCancelledEventDelegate(SignTransactionCancelledEventCommandHandler));

				// A failure while executing one cancel is swallowed so the remaining entries are
				// still processed.
				try
				{
					_invocationService.Execute(cancelledEvenCommand, this);
				}
				catch { }
			}
		}

		/// <summary>
		/// Resumes every request parked for the retrieved session: the session is stored from the
		/// event's secure element and sending proxy, and each request is fed back into session
		/// preparation.
		/// </summary>
		private void _serviceProxy_SessionRetrieved(object sender, SessionRetrievedEventArgs eventArgs)
		{
			if (_disposed)
			{
				return;
			}

			foreach (var signRequestStoreEntry in _signRequestBagStore.Items.Where(p => p.SessionId == eventArgs.SessionId && p.Status == SignRequestBagStoreEntryStatus.WaitingForSession))
			{
				if (_disposed)
				{
					return;
				}

				_signRequestBagStore.Remove(signRequestStoreEntry.TransactionId);

				// Only the first waiting entry creates the session entry; later entries in the
				// same loop find it already stored.
				if (!_sessionStore.Contains(eventArgs.SessionId))
				{
					// The cast gives null if the sender is not an IServiceProxy;
					// SignCommandHandler later submits through this stored proxy.
					SessionStoreEntry sessionStoreEntry = new SessionStoreEntry(eventArgs.SessionId, sender as IServiceProxy);

					var secureElement = Nl.Lanmero.Cid.Client.Sdk.Core.Conversion.OutputConverter.ToExternalSecureElement(eventArgs.SecureElement);

					sessionStoreEntry.SecureElement = secureElement;

					_sessionStore.Store(sessionStoreEntry);
				}

				var prepareCommand = new PrepareSignDataRequestCommand(eventArgs.SessionId, signRequestStoreEntry.TransactionId, signRequestStoreEntry.SignDataRequestBag, new PrepareSignDataRequestCommand.PrepareSignDataRequestDelegate(PrepareSessionRelatedTransactionRequestDataCommandHandler));

				_invocationService.Execute(prepareCommand, this);
			}
		}

		/// <summary>
		/// Only sets the flag checked by the Sign methods and the guarded handlers; no
		/// subscriptions or stores are touched here.
		/// </summary>
		public void Dispose()
		{
			_disposed = true;
		}

		/// <summary>
		/// Reported for commands executed with this manager: they are always executable and run in
		/// multithreaded mode.
		/// </summary>
		public bool CanExecute => true;

		public ExecutionMode ExecutionMode => ExecutionMode.Multithreaded;
	}
}

/*
 * Validates a signature request through commands. Validate wraps the request in a command, passes
 * it to the invocation service with this object as execution info, and returns the command's id.
 * The command's handler picks a signature validator by hash algorithm and an assembler by profile,
 * recomputes the hash and extracts the signature, decodes both from Base64, verifies the signature
 * and then collects certificate warnings. Each outcome is queued as a further command, either
 * cancelled with a reason or finished with warnings. That command's handler raises the matching
 * event under the same id. Dispose only sets a flag that silences those events.
 */
using System;
using System.Collections.Generic;
using Nl.Lanmero.Cid.Client.Sdk.Core.Assemblers;
using Nl.Lanmero.Cid.Client.Sdk.Core.Commands;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;
using Nl.Lanmero.Cid.Client.Sdk.Core.Validators;

namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
    internal class ValidationManager : IValidationManager, IExecutionInfo
    {
        private readonly InvocationService _invocationService;
        private readonly Dictionary<string, IAssembler> _assemblers;
        private readonly ICertificateValidator _certificateValidator;
        /// <summary>
        /// Signature validators keyed by the same string the request carries in HashAlgorithm.
        /// </summary>
        private readonly Dictionary<string, ISignatureValidator> _signatureValidators;
        private readonly ILogger _logger;
        private bool _disposed;

        public event ValidationCancelledEventHandler ValidationActionCancelled;
        public event ValidationFinishedEventHandler ValidationActionFinished;
        
        internal ValidationManager(InvocationService invocationService, Dictionary<string, IAssembler> assemblers, ICertificateValidator certificateValidator, Dictionary<string, ISignatureValidator> signatureValidators, ILogger logger)
        {
            _invocationService      = invocationService;
            _assemblers             = assemblers;
            _certificateValidator   = certificateValidator;
            _signatureValidators    = signatureValidators;
            _logger                 = logger;
        }

        /// <summary>
        /// Throws InvocationException once disposed. The returned id is the one carried by
        /// whichever event later reports the outcome, so callers match events to requests with it.
        /// </summary>
        public Guid Validate(ValidationRequest validationRequest)
        {
            if (_disposed)
            {
                throw new InvocationException("This object is disposed.");
            }
            var command         = new ValidateSignatureCommand(validationRequest, ValidateSignatureCommandHandler);
            _invocationService.Execute(command, this);
            return command.InvocationId; 
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure queues a cancellation with its reason
        /// and returns. For example, an unknown algorithm is reported as IncorrectAlgorithm even
        /// when the profile is also unknown.
        /// </summary>
        private void ValidateSignatureCommandHandler(ValidateSignatureCommand command)
        {
            _signatureValidators.TryGetValue(command.ValidationRequest.HashAlgorithm, out var signatureValidator);
            if(signatureValidator == null)
            {
                _invocationService.Execute(new ValidationCancelledCommand(
                    command.InvocationId, ValidationCancelledReason.IncorrectAlgorithm,
                    ValidationCancelledCommandHandler), this);
                return;
            }
            // A profile key that maps to null is treated the same as a missing one.
            if(!_assemblers.TryGetValue(command.ValidationRequest.ProfileName, out var assembler) || assembler == null)
            {
                _invocationService.Execute(new ValidationCancelledCommand(
                    command.InvocationId, ValidationCancelledReason.IncorrectProfile,
                    ValidationCancelledCommandHandler), this);
                return;
            }

            // Only emptiness is checked here; a non-Base64 certificate is caught further down and
            // is still reported as InvalidCertificate.
            if (string.IsNullOrWhiteSpace(command.ValidationRequest.Certificate))
            {
                _invocationService.Execute(new ValidationCancelledCommand(
                    command.InvocationId, ValidationCancelledReason.InvalidCertificate,
                    ValidationCancelledCommandHandler), this);
                return;
            }

            var recalculatedHash   = "";
            var signature          = "";
            // Any exception from the assembler is logged with the command as JSON and reported as
            // Error rather than thrown back into the invocation service.
            try
            {
                recalculatedHash = assembler.RecalculateHash(command.ValidationRequest.HashedOriginalData, command.ValidationRequest.SignedData, command.ValidationRequest.HashAlgorithm);
                signature         = assembler.ParseSignature(command.ValidationRequest.SignedData);
            }
            catch (Exception exception)
            {
                _logger.LogError($"Could not recalculate and parse. command: {command.GetType().Name} | {command.ToJson()} exception: {exception}");
                _invocationService.Execute(new ValidationCancelledCommand(
                    command.InvocationId, ValidationCancelledReason.Error,
                    ValidationCancelledCommandHandler), this);
                return;
            }

            // An assembler that returns an empty hash or signature without throwing is treated as
            // bad input, IncorrectData, not as Error.
            if (string.IsNullOrWhiteSpace(recalculatedHash) || string.IsNullOrWhiteSpace(signature))
            {
                _invocationService.Execute(new ValidationCancelledCommand(
                    command.InvocationId, ValidationCancelledReason.IncorrectData,
                    ValidationCancelledCommandHandler), this);
                return;
            }

            // The hash, signature and certificate are decoded separately. A malformed hash or
            // signature is reported as IncorrectData, while a malformed certificate gets
            // InvalidCertificate.
            byte[] recalculatedHashDecoded = null;
            try
            {
                recalculatedHashDecoded = Convert.FromBase64String(recalculatedHash);
            }
            catch
            {
                _invocationService.Execute(new ValidationCancelledCommand(
                    command.InvocationId, ValidationCancelledReason.IncorrectData,
                    ValidationCancelledCommandHandler), this);

                return;
            }

            byte[] signatureDecoded = null;
            try
            {
                signatureDecoded = Convert.FromBase64String(signature);
            }
            catch
            {
                _invocationService.Execute(new ValidationCancelledCommand(
                    command.InvocationId, ValidationCancelledReason.IncorrectData,
                    ValidationCancelledCommandHandler), this);

                return;
            }

            byte[] certificateDecoded = null;
            try
            {
                certificateDecoded = Convert.FromBase64String(command.ValidationRequest.Certificate);
            }
            catch
            {
                _invocationService.Execute(new ValidationCancelledCommand(
                    command.InvocationId, ValidationCancelledReason.InvalidCertificate,
                    ValidationCancelledCommandHandler), this);

                return;
            }

            // Only a verified signature reaches the certificate checks; a failed one is logged and
            // cancels.
            if (!signatureValidator.IsValid(recalculatedHashDecoded, certificateDecoded, signatureDecoded))
            {
                _logger.LogError($"Could not validate signature. command: {command.GetType().Name} | {command.ToJson()}");
                _invocationService.Execute(new ValidationCancelledCommand(
                    command.InvocationId, ValidationCancelledReason.IncorrectSignature,
                    ValidationCancelledCommandHandler), this);
                return;
            }

            // Certificate warnings such as expiry or revocation never cancel the validation; they
            // travel with the finished event for the caller to judge.
            var certificateWarnings = _certificateValidator.Validate(command.ValidationRequest.Certificate);

            _invocationService.Execute(new ValidationFinishedCommand(command.InvocationId, certificateWarnings, ValidationFinishedCommandHandler), this);
        }

        /// <summary>
        /// Events are dropped after Dispose, and any exception thrown by a subscriber is swallowed
        /// so it does not propagate into the invocation service.
        /// </summary>
        private void ValidationFinishedCommandHandler(ValidationFinishedCommand command)
        {
            if (_disposed)
            {
                return;
            }
            try
            {
                ValidationActionFinished?.Invoke(this, new ValidationFinishedEventArgs(command.InvocationId, command.CertificateWarnings));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same rules as the finished handler: nothing is raised after Dispose, and subscriber
        /// exceptions are swallowed.
        /// </summary>
        private void ValidationCancelledCommandHandler(ValidationCancelledCommand command)
        {
            if (_disposed)
            {
                return;
            }
            
            try
            {
                ValidationActionCancelled?.Invoke(this, new ValidationCancelledEventArgs(command.InvocationId, command.Reason));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only flips the flag. A validation already in progress is not stopped, but its outcome
        /// events are suppressed, and later calls to Validate throw.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
        }

        /// <summary>
        /// Passed as execution info with every command this class executes: always executable and
        /// marked multithreaded.
        /// </summary>
        public bool CanExecute => true;
        public ExecutionMode ExecutionMode => ExecutionMode.Multithreaded;
    }
}

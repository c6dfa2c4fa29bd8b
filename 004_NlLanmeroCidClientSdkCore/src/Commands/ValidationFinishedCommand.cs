using System;
using System.Collections.Generic;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
    /// <summary>
    /// To be generated when the validation request process has finished. Carries the certificate warnings that were
    /// found during validation.
    /// </summary>
    // ReSharper disable once ClassNeverInstantiated.Global
    internal class ValidationFinishedCommand : CommandBase
    {
        /// <summary>
        /// The handler receives the command itself, so it can read the certificate warnings from
        /// it.
        /// </summary>
        public delegate void ValidationFinishedCommandHandler(ValidationFinishedCommand command);

        public ValidationFinishedCommand(Guid invocationId, List<CertificateWarning> certificateWarnings, ValidationFinishedCommandHandler handler) : base(invocationId)
        {
            // The list is stored as given, so later changes by the caller show through this
            // property.
            CertificateWarnings = certificateWarnings;
            
            Handler = handler;
        }

        public List<CertificateWarning> CertificateWarnings { get; }

        // This is the delegate which will receive this very command
        [Newtonsoft.Json.JsonIgnore]
        public ValidationFinishedCommandHandler Handler { get; }

        /// <summary>
        /// Execute only forwards to the handler; a null handler fails with a
        /// NullReferenceException.
        /// </summary>
        public override void Execute()
        {
            // Envoke the handler
            Handler(this);
        }
    }
}

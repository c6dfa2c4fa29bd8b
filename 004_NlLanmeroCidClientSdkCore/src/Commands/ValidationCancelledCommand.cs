using System;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
    /// <summary>
    /// To be generated in the case the validation request process need to be prematurely terminated. Could occur when the
    /// overall process timer has finished, the reason is related to cancellation, and the user has entered PIN the wrong
    /// number of times, etc. Every pending command need to be cancelled.
    /// The important part here is that the ongoing process need to be terminated because of the current timeout expired.
    /// </summary>
    // ReSharper disable once ClassNeverInstantiated.Global
    internal class ValidationCancelledCommand : CommandBase
    {
        /// <summary>
        /// The handler receives the command itself, so it can read the cancellation reason from it.
        /// </summary>
        public delegate void ValidationCancelledCommandHandler(ValidationCancelledCommand command);

        /// <summary>
        /// Reason and handler are fixed at construction because both properties are get-only.
        /// </summary>
        public ValidationCancelledCommand(Guid invocationId, ValidationCancelledReason reason,
            ValidationCancelledCommandHandler handler) : base(invocationId)
        {
            Reason = reason;
            Handler = handler;
        }

        public ValidationCancelledReason Reason { get; }

        // This is the delegate which will receive this very command
        [Newtonsoft.Json.JsonIgnore]
        public ValidationCancelledCommandHandler Handler { get; }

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

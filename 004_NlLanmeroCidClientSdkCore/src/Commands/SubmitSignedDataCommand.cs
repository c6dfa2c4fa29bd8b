
namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
    using Nl.Lanmero.Cid.Client.Sdk.Core.Types;

    /// <summary>
    /// To be generated when the signed data of a transaction is available and needs to be submitted for further
    /// processing within the workflow.
    /// </summary>
    // ReSharper disable once ClassNeverInstantiated.Global
    internal sealed class SubmitSignedDataCommand : CommandBase
    {
        /// <summary>
        /// The handler receives the command itself, so the session, transaction and signed data bag
        /// reach it without separate arguments.
        /// </summary>
        public delegate void SubmitSignedDataDelegate(SubmitSignedDataCommand command);

        // This is the delegate which will receive this very command
        [Newtonsoft.Json.JsonIgnore]
        public SubmitSignedDataDelegate Handler { get; set; }

        // There must be an authentication session
        public System.Guid SessionId { get; set; }

        // This command is linked to a transaction
        public System.Guid TransactionId { get; set; }

        // This command is linked to a signed data bag
        public SignedDataBag SignedDataBag { get; set; }

        // Constructor demands the following parameters
        public SubmitSignedDataCommand(System.Guid sessionId, System.Guid transactionId, SignedDataBag signedDataBag, SubmitSignedDataDelegate handler)
        {
            // Unlike the other commands, this constructor passes no invocation id to the base
            // class.
            SessionId = sessionId;
            Handler = handler;
            SignedDataBag = signedDataBag;
            TransactionId = transactionId;
        }

        public override void Execute()
        {
            // Execute only forwards to the handler and throws a NullReferenceException when none
            // was given.
            Handler(this);
        }
    }
}

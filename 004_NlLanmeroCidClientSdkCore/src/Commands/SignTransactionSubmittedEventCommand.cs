
namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
    using Nl.Lanmero.Cid.Client.Sdk.Core.Types;

    /// <summary>
    /// To be generated when the server has been notified by the gateway that a document has been signed. This means
    /// the process should continue through the workflow to retrieve the result, i.e. the signed data.
    /// </summary>
    // ReSharper disable once ClassNeverInstantiated.Global
    internal sealed class SignTransactionSubmittedEventCommand : CommandBase
    {
        /// <summary>
        /// The handler receives the command itself, so it can read the session, transaction and
        /// request bag that travel with it.
        /// </summary>
        public delegate void SignTransactionSubmittedDelegate(SignTransactionSubmittedEventCommand eventCommand);

        // This is the delegate which will receive this very command
        [Newtonsoft.Json.JsonIgnore]
        public SignTransactionSubmittedDelegate Handler { get; set; }

        // There must be an authentication session
        public System.Guid SessionId { get; set; }

        // This command is linked to a transaction
        public System.Guid TransactionId { get; set; }

        // This command is linked to a sign data request bag
        public SignDataRequestBag SignDataRequestBag { get; set; }

        // Constructor demands the following parameters
        public SignTransactionSubmittedEventCommand(System.Guid sessionId, System.Guid invocationId,
            System.Guid transactionId, SignDataRequestBag signDataRequestBag, SignTransactionSubmittedDelegate handler) : base(invocationId)
        {
            // The constructor only assigns fields and checks nothing, so a null handler or bag
            // surfaces later, at Execute or in the handler.
            SessionId = sessionId;
            Handler = handler;
            SignDataRequestBag = signDataRequestBag;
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

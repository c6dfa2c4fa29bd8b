
namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
    /// <summary>
    /// To be generated when a signature needs to be validated. Carries the validation request to the handler.
    /// </summary>
    // ReSharper disable once ClassNeverInstantiated.Global
    internal sealed class ValidateSignatureCommand : CommandBase
    {
        /// <summary>
        /// The handler receives the command itself, so it reads the validation request from it.
        /// </summary>
        public delegate void ValidateSignatureCommandHandler(ValidateSignatureCommand command);

        // This is the delegate which will receive this very command
        [Newtonsoft.Json.JsonIgnore]
        public ValidateSignatureCommandHandler Handler { get; set; }

        /// <summary>
        /// The request is carried as given; this command checks nothing about it.
        /// </summary>
        public ValidationRequest ValidationRequest { get; set; }

        // Constructor demands the following parameters
        public ValidateSignatureCommand(ValidationRequest validationRequest, ValidateSignatureCommandHandler handler)
        {
            ValidationRequest = validationRequest;
            Handler = handler;
        }

        public override void Execute()
        {
            // Execute only forwards to the handler and throws a NullReferenceException when none
            // was given.
            Handler(this);
        }
    }
}

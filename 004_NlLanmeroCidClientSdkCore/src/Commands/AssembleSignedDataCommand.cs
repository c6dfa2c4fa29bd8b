/*
 * Carries a session id, a transaction id and a signed data bag to a handler delegate. Execute
 * calls the delegate with the command itself, so the handler reads all three values from it.
 */
using System;
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
    using Nl.Lanmero.Cid.Client.Sdk.Core.Types;

    internal class AssembleSignedDataCommand: CommandBase    
    {

        public AssembleSignedDataCommand(Guid sessionId, Guid transactionId, SignedDataBag signedDataBag, AssembleSignedDataDelegate handler)
        {
            SessionId = sessionId;
            this.SignedDataBag = signedDataBag;
            Handler = handler;
            TransactionId = transactionId;
        }

        public Guid SessionId { get; set; }
        public Guid TransactionId { get; set; }

        public SignedDataBag SignedDataBag { get; set; }

        [JsonIgnore]
        public AssembleSignedDataDelegate Handler { get; set; }

        public override void Execute()
        {
            // A null Handler makes this call throw NullReferenceException.
            Handler.Invoke(this);
        }

        public delegate void AssembleSignedDataDelegate(AssembleSignedDataCommand command);
    }
}

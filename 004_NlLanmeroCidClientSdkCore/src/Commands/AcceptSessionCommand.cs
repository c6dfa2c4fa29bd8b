/*
 * Carries a session id to a handler delegate: Execute passes the command itself to Handler, and
 * JsonIgnore keeps the delegate out of JSON output.
 */
using System;
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
    internal sealed class AcceptSessionCommand : CommandBase
    {
        public AcceptSessionCommand(Guid sessionId, AcceptSessionDelegate handler)
        {
           this.SessionId = sessionId;
           this.Handler = handler;
        }

        [JsonIgnore]
        public AcceptSessionDelegate Handler { get; set; }

        public Guid SessionId { get; set; }

        public override void Execute()
        {
            Handler.Invoke(this);
        }

        public delegate void AcceptSessionDelegate(AcceptSessionCommand command);
    }
}

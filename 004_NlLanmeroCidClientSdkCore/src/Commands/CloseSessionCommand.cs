/*
 * Carries a session id and the reason the session closes; Execute passes the command to its
 * handler, which reads both values from it.
 */
using System;
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
    using Nl.Lanmero.Cid.Client.Sdk.Core.Types;

    internal  sealed class CloseSessionCommand : CommandBase
    {
        public CloseSessionCommand(Guid sessionId, CloseSessionDelegate handler, SessionClosedReason reason)
        {
            this.SessionId = sessionId;
            this.Handler = handler;
            SessionClosedReason = reason;
        }

        /// <summary>
        /// Ignored by JSON, so a serialized command holds only SessionId and SessionClosedReason.
        /// </summary>
        [JsonIgnore]
        public CloseSessionDelegate Handler { get; set; }

        public Guid SessionId { get; set; }

        public SessionClosedReason SessionClosedReason { get; set; }

        public override void Execute()
        {
            Handler.Invoke(this);
        }

        public delegate void CloseSessionDelegate(CloseSessionCommand command);
    }
}

/*
 * Carries a session id and the reason an open session is being cancelled; Execute hands the
 * command itself to its delegate.
 */
using System;
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
    using Nl.Lanmero.Cid.Client.Sdk.Core.Types;

    internal sealed class CancelOpenSessionCommand : CommandBase
    {
        public CancelOpenSessionCommand(Guid sessionId, CancelOpenSessionDelegate handler, SessionOpenCancelledReason reason)
        {
            SessionId = sessionId;
            Handler = handler;
            SessionOpenCancelledReason = reason;
        }

        /// <summary>
        /// Kept out of JSON serialization, so only the id and the reason are written.
        /// </summary>
        [JsonIgnore] public CancelOpenSessionDelegate Handler { get; set; }

        public Guid SessionId { get; set; }

        public SessionOpenCancelledReason SessionOpenCancelledReason { get; set; }

        public override void Execute()
        {
            Handler.Invoke(this);
        }

        public delegate void CancelOpenSessionDelegate(CancelOpenSessionCommand command);
    }
}

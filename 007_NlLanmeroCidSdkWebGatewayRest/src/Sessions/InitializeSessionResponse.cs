/*
 * Read-only record of a session id, a nonce string and a DateTime, each set once in the
 * constructor and never changed afterwards.
 */
using System;

namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Sessions
{
    public class InitializeSessionResponse
    {
        public InitializeSessionResponse(Guid sessionId, string nonce, DateTime instant)
        {
            SessionId = sessionId;
            Nonce = nonce;
            Instant = instant;
        }

        public Guid SessionId { get; }
        public string Nonce { get; }
        public DateTime Instant { get; }
    }
}

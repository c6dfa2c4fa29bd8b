/*
 * Event data for a signed session, with the same members as SessionInitializedEventArgs: session
 * id, invocation id, a nonce string and a server DateTime, all set once in the constructor.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    internal delegate void SessionSignedEventHandler(object sender, SessionSignedEventArgs eventArgs);

    internal class SessionSignedEventArgs : EventArgs
    {
        public SessionSignedEventArgs(Guid sessionId, Guid invocationId, string nonce, DateTime serverDateTime)
        {
            SessionId = sessionId;
            InvocationId = invocationId;
            Nonce = nonce;
            ServerDateTime = serverDateTime;
        }

        public Guid SessionId { get; }

        public Guid InvocationId { get; }

        public string Nonce { get; }

        public DateTime ServerDateTime { get; }
    }
}

/*
 * Event data for an initialized session, carrying a nonce string and a server DateTime along with
 * the session and invocation ids; SessionSignedEventArgs has the same shape.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    internal delegate void SessionInitializedEventHandler(object sender, SessionInitializedEventArgs eventArgs);

    internal class SessionInitializedEventArgs : EventArgs
    {
        public SessionInitializedEventArgs(Guid sessionId, Guid invocationId, string nonce, DateTime serverDateTime)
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

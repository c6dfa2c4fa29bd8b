/*
 * Event data for an initialized session, carrying its ID and the nonce that comes with it, both
 * read-only.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public delegate void SessionInitializedEventHandler(object sender, SessionInitializedEventArgs eventArgs);

    public class SessionInitializedEventArgs : EventArgs
    {
        public SessionInitializedEventArgs(Guid sessionId, Nonce nonce)
        {
            SessionId = sessionId;
            Nonce = nonce;
        }

        public Guid SessionId { get; }

        public Nonce Nonce { get; }
    }
}

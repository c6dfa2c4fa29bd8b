/*
 * Event data for a cancelled secure-element retrieval, giving the session and the reason; its
 * internal constructor means only SDK code can create it.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public delegate void SecureElementRetrieveCancelledEventHandler(object sender, SecureElementRetrieveCancelledEventArgs eventArgs);

    public class SecureElementRetrieveCancelledEventArgs : EventArgs
    {
        internal SecureElementRetrieveCancelledEventArgs(Guid sessionId, SecureElementRetrieveCancelledReason reason)
        {
            Reason = reason;
            SessionId = sessionId;
        }

        public Guid SessionId { get; }

        public SecureElementRetrieveCancelledReason Reason { get; }
    }
}

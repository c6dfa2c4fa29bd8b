/*
 * Event data for a cancelled session open, with the session ID and the reason, both read-only
 * after construction.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public delegate void SessionOpenCancelledEventHandler(object sender, SessionOpenCancelledEventArgs eventArgs);

    public class SessionOpenCancelledEventArgs : EventArgs
    {
        public SessionOpenCancelledEventArgs(Guid sessionId, SessionOpenCancelledReason reason)
        {
            SessionId = sessionId;
            Reason = reason;
        }

        public Guid SessionId { get; }

        public SessionOpenCancelledReason Reason { get; }
    }
}

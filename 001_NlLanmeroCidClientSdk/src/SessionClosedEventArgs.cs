/*
 * Event data for a closed session: its ID and the reason, both fixed at construction.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public delegate void SessionClosedEventHandler(object sender, SessionClosedEventArgs eventArgs);

    public class SessionClosedEventArgs : EventArgs
    {
        public SessionClosedEventArgs(Guid sessionId, SessionClosedReason reason)
        {
            SessionId = sessionId;
            Reason = reason;
        }

        public Guid SessionId { get; }

        public SessionClosedReason Reason { get; }
    }
}

/*
 * Handler delegate, reasons and event data for a cancelled session retrieval; the two reasons are
 * 1 and 2, so a default value of 0 matches neither.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    internal delegate void SessionRetrieveCancelledEventHandler(object sender, SessionRetrieveCancelledEventArgs eventArgs);

    internal enum SessionRetrieveCancelledReason
    {
        UnknownOrClosedSession = 1,
        Unsupported
    }

    /// <summary>
    /// Used by the RetrieveSessionCancelled event of IServiceProxy and holds the session and
    /// invocation ids next to the reason.
    /// </summary>
    internal class SessionRetrieveCancelledEventArgs : EventArgs
    {
        public SessionRetrieveCancelledEventArgs(Guid sessionId, Guid invocationId, SessionRetrieveCancelledReason reason)
        {
            SessionId = sessionId;
            InvocationId = invocationId;
            Reason = reason;
        }

        public Guid SessionId { get; }

        public Guid InvocationId { get; }

        public SessionRetrieveCancelledReason Reason { get; }
    }
}

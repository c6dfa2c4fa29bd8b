/*
 * Handler delegate, reasons and event data for a cancelled secure element retrieval; the reasons
 * start at 1 and run to Error at 6, so a default value of 0 matches no named reason.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    internal delegate void SecureElementRetrieveCancelledEventHandler(object sender, SecureElementRetrieveCancelledEventArgs eventArgs);

    internal enum SecureElementRetrieveCancelledReason
    {
        TimedOut = 1,
        Unsupported,
        SecureElementUnavailable,
        SessionNotOpen,
        Disconnected,
        Error
    }

    /// <summary>
    /// Holds the reason alongside the session id and invocation id, all get-only.
    /// </summary>
    internal class SecureElementRetrieveCancelledEventArgs : EventArgs
    {
        public SecureElementRetrieveCancelledEventArgs(Guid sessionId, Guid invocationId, SecureElementRetrieveCancelledReason reason)
        {
            SessionId = sessionId;
            InvocationId = invocationId;
            Reason = reason;
        }

        public Guid SessionId { get; }

        public Guid InvocationId { get; }

        public SecureElementRetrieveCancelledReason Reason { get; }
    }
}

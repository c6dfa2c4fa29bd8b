/*
 * Handler delegate, reasons and event data for a cancelled session open. NotSet is 0 and the
 * values count up to Unsupported at 4; TwoTriesRemaining is pinned to 6, so no member has 5, and
 * the rest follow on to Unauthorized at 12.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    internal delegate void SessionOpenCancelledEventHandler(object sender, SessionOpenCancelledEventArgs eventArgs);

    internal enum SessionOpenCancelledReason
    {
        NotSet,
        Unknown,
        TimedOut,
        SignerCancelled,
        Unsupported,
        TwoTriesRemaining = 6,
        OneTryRemaining = 7,
        AuthenticationLocked = 8,
        SecureElementUnavailable,
        Disconnected,
        Error,
        Unauthorized
    }

    internal class SessionOpenCancelledEventArgs : EventArgs
    {
        public SessionOpenCancelledEventArgs(Guid sessionId, Guid invocationId, SessionOpenCancelledReason reason)
        {
            SessionId = sessionId;
            InvocationId = invocationId;
            Reason = reason;
        }

        public Guid SessionId { get; }

        public Guid InvocationId { get; }

        public SessionOpenCancelledReason Reason { get; }
    }
}

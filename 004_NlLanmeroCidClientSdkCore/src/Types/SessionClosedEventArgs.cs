/*
 * Handler delegate, reasons and event data for a closed session; Nill is 0, so a default value
 * reads as Nill, and the values run up to Expired at 5.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    internal delegate void SessionClosedEventHandler(object sender, SessionClosedEventArgs eventArgs);

    internal enum SessionClosedReason
    {
        Nill,
        Disconnected,
        SignerRequested,
        ApplicationRequested,
        SecureElementRemoved,
        Expired
    }

    /// <summary>
    /// Reason is set together with the session and invocation ids and cannot change afterwards.
    /// </summary>
    internal class SessionClosedEventArgs : EventArgs
    {
        public SessionClosedEventArgs(Guid sessionId, Guid invocationId, SessionClosedReason reason)
        {
            SessionId = sessionId;
            InvocationId = invocationId;
            Reason = reason;
        }

        public Guid SessionId { get; }

        public Guid InvocationId { get; }

        public SessionClosedReason Reason { get; }
    }
}

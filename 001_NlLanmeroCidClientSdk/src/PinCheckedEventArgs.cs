/*
 * Event data for a PIN check, reporting the session, the invocation and whether the PIN was
 * verified; all three are fixed at construction.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public delegate void PinCheckedEventHandler(object sender, PinCheckedEventArgs eventArgs);

    public class PinCheckedEventArgs : EventArgs
    {
        public PinCheckedEventArgs(Guid sessionId, Guid invocationId, bool verified)
        {
            SessionId = sessionId;
            InvocationId = invocationId;
            Verified = verified;
        }

        public Guid InvocationId { get; }

        public Guid SessionId { get; }

        public bool Verified { get; }
    }
}

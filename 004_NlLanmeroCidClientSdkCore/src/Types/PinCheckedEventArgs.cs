/*
 * Event data for the PinCheckVerified event of IServiceProxy; Verified holds the outcome of a PIN
 * check for the given session and invocation.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    internal delegate void PinCheckedEventHandler(object sender, PinCheckedEventArgs eventArgs);

    internal class PinCheckedEventArgs : EventArgs
    {
        public PinCheckedEventArgs(Guid sessionId, Guid invocationId, bool verified)
        {
            SessionId = sessionId;
            InvocationId = invocationId;
            Verified = verified;
        }

        public Guid SessionId { get; }

        public Guid InvocationId { get; }

        public bool Verified { get; }
    }
}

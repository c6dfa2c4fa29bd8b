/*
 * Event data for the SecureElementRetrieved event of IServiceProxy, giving the secure element
 * together with the session id and invocation id, each set once in the constructor.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    internal delegate void SecureElementRetrievedEventHandler(object sender, SecureElementRetrievedEventArgs eventArgs);

    internal class SecureElementRetrievedEventArgs : EventArgs
    {
        public SecureElementRetrievedEventArgs(Guid sessionId, Guid invocationId, SecureElement secureElement)
        {
            SessionId = sessionId;
            InvocationId = invocationId;
            SecureElement = secureElement;
        }

        public Guid SessionId { get; }

        public Guid InvocationId { get; }

        public SecureElement SecureElement { get; }
    }
}

/*
 * Event data carrying a retrieved secure element and its session; only SDK code can construct it,
 * and both values are read-only.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public delegate void SecureElementRetrievedEventHandler(object sender, SecureElementRetrievedEventArgs eventArgs);

    public class SecureElementRetrievedEventArgs : EventArgs
    {
        internal SecureElementRetrievedEventArgs(Guid sessionId, SecureElement secureElement)
        {
            SessionId = sessionId;
            SecureElement = secureElement;
        }

        public Guid SessionId { get; }

        public SecureElement SecureElement { get; }
    }
}

/*
 * Event data for a retrieved session, giving its secure element with the session and invocation
 * ids; it has the same members as SessionOpenedEventArgs.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    internal delegate void SessionRetrievedEventHandler(object sender, SessionRetrievedEventArgs eventargs);

    internal class SessionRetrievedEventArgs : EventArgs
    {
        public SessionRetrievedEventArgs(Guid sessionId, Guid invocationId, SecureElement secureElement)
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

/*
 * Event data for an opened session, handing back the secure element with the session and
 * invocation ids; IServiceProxy and IResponseService both declare a SessionOpened event of this
 * type.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    internal delegate void SessionOpenedEventHandler(object sender, SessionOpenedEventArgs eventArgs);

    internal class SessionOpenedEventArgs : EventArgs
    {
        public SessionOpenedEventArgs(Guid sessionId, Guid invocationId, SecureElement secureElement)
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

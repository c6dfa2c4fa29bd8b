/*
 * Event data for an opened session, carrying its ID and a secure element, both fixed at
 * construction.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public delegate void SessionOpenedEventHandler(object sender, SessionOpenedEventArgs eventArgs);

    public class SessionOpenedEventArgs : EventArgs
    {
        public SessionOpenedEventArgs(Guid sessionId, SecureElement secureElement)
        {
            SessionId = sessionId;
            SecureElement = secureElement;
        }

        public Guid SessionId { get; }

        public SecureElement SecureElement { get; }
    }
}

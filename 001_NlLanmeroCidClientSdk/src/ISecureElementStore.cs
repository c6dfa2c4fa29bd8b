/*
 * Contract for reading the secure element, with two Retrieve overloads (one taking a session ID),
 * insert, ready and remove events, and matching status flags.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public interface ISecureElementStore
    {
        /// <summary>
        /// Returns nothing; a retrieved element or a cancellation comes back through the two
        /// retrieve events.
        /// </summary>
        void Retrieve();

        bool IsSecureElementInserted { get; }

        bool IsSecureElementReady { get; }

        void Retrieve(Guid sessionId);

        event SecureElementRetrievedEventHandler SecureElementRetrieved;

        event SecureElementRetrieveCancelledEventHandler SecureElementRetrieveCancelled;

        event SecureElementInsertedEventHandler SecureElementInserted;

        event SecureElementReadyEventHandler SecureElementReady;

        event SecureElementRemovedEventHandler SecureElementRemoved;
    }
}

/*
 * Event data for the NonceInformationRetrieved event of IResponseService, carrying the nonce
 * information along with the session id and invocation id, each fixed in the constructor.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    internal delegate void NonceInformationRetrievedEventHandler(object sender, NonceInformationRetrievedEventArgs eventArgs);

    internal class NonceInformationRetrievedEventArgs : EventArgs
    {
        public NonceInformationRetrievedEventArgs(Guid sessionId, Guid invocationId, NonceInformation nonceInformation)
        {
            SessionId = sessionId;
            InvocationId = invocationId;
            NonceInformation = nonceInformation;
        }

        public Guid SessionId { get; }

        public Guid InvocationId { get; }

        public NonceInformation NonceInformation { get; }
    }
}

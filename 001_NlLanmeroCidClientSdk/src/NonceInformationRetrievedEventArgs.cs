/*
 * Internal event data that pairs a session ID with the NonceInformation found for it, for
 * ISessionClient.NonceInformationRetrieved; both properties stay settable.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    delegate void NonceInformationRetrievedEventHandler(object sender, NonceInformationRetrievedEventArgs eventArgs);

    class NonceInformationRetrievedEventArgs : EventArgs
    {
        public NonceInformationRetrievedEventArgs(Guid sessionId, NonceInformation nonceInformation)
        {
            NonceInformation = nonceInformation;
            SessionId = sessionId;
        }

        public NonceInformation NonceInformation { get; set; }

        public Guid SessionId { get; set; }
    }
}

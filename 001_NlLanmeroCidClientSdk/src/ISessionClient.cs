/*
 * Internal disposable contract for session traffic: it looks up nonce information for an
 * environment code and a secure element, accepts, cancels or closes sessions, and reports through
 * four events.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    interface ISessionClient : IDisposable
    {
        event NonceInformationRetrievedEventHandler NonceInformationRetrieved;

        event SessionOpenedEventHandler SessionOpened;

        event SessionClosedEventHandler SessionClosed;

        event SessionOpenCancelledEventHandler SessionOpenCancelled;

        void Close(Guid sessionId);

        void Close();

        void RetrieveNonceInformation(string nonce, string environmentCode, SecureElement secureElement);

        void Accept(Guid sessionId);

        void Cancel(Guid sessionId);
    }
}

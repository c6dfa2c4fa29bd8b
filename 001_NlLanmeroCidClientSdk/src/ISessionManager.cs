/*
 * Public contract for session lifecycles: each open call returns a session ID, either detached
 * with optional string parameters or attached with a PIN or a certificate, and events report
 * opening, initialization, cancellation, closing and PIN checks.
 */
using System;
using System.Collections.Specialized;
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public interface ISessionManager
    {
        event SessionOpenedEventHandler SessionOpened;

        event SessionInitializedEventHandler SessionInitialized;

        event SessionOpenCancelledEventHandler SessionOpenCancelled;

        event SessionClosedEventHandler SessionClosed;

        event PinCheckedEventHandler PinCheckVerified;

        void Close(Guid sessionId);

        Guid OpenDetached();

        Guid OpenDetached(StringDictionary parameters);

        Guid OpenAttached(SecureString pin);

        Guid OpenAttached(X509Certificate2 certificate);

        /// <summary>
        /// Returns nothing; the outcome appears as PinCheckedEventArgs.Verified on the
        /// PinCheckVerified event.
        /// </summary>
        void CheckPin(Guid sessionId, SecureString pin);
    }
}

using System;
using System.Collections.Generic;
using System.Security;
using Nl.Lanmero.Cid.Client.Sdk;

namespace Nl.Lanmero.Cid.Sdk.Desktop.Gateway
{
    /// <summary>
    /// The SDK's interface to the smart-card middleware, the "Enabler CSP" provider that
    /// CspBinding names; the reader and the card are a device behind it. Only the desktop
    /// ServiceProxy uses it.
    /// </summary>
    internal interface IEnabler
    {
        /// <summary>
        /// The reader holding the card; null or empty when there is none.
        /// </summary>
        string ReaderName { get; }

        /// <summary>
        /// The middleware channel of that reader, 0-255.
        /// </summary>
        int Channel { get; }

        bool IsCardInserted { get; }

        bool IsCardReady { get; }

        event EventHandler CardInserted;
        event EventHandler CardReady;
        event EventHandler CardRemoved;

        /// <summary>
        /// The card's DER certificates with their key usage; needs no PIN, throws when no card is
        /// ready.
        /// </summary>
        IList<KeyValuePair<KeyUsage, byte[]>> ReadCertificates();

        /// <summary>
        /// The right PIN answers true and resets the tries; a wrong one answers false with the
        /// tries left. A blocked card answers false and 0, even for the right PIN.
        /// </summary>
        bool VerifyPin(SecureString pin, out int triesLeft);

        /// <summary>
        /// Raw RSA PKCS#1 v1.5 over a DER DigestInfo with the key of that usage. Needs a verified
        /// PIN, otherwise it throws.
        /// </summary>
        byte[] Sign(KeyUsage key, byte[] digestInfo);

        /// <summary>
        /// Forgets the PIN verification.
        /// </summary>
        void ResetSecurityState();
    }
}

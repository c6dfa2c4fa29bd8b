using System;
using System.Collections.Generic;
using System.Security;
using Nl.Lanmero.Cid.Client.Sdk;

namespace Nl.Lanmero.Cid.Sdk.Desktop.Gateway
{
    /// <summary>
    /// The middleware as the SDK finds it when the host hands in none. The SDK always builds it
    /// with false: no middleware on this machine, so there is no reader and no card. A host that
    /// has the middleware hands in its own IEnabler.
    /// </summary>
    internal sealed class EnablerWrapper : IEnabler
    {
        public EnablerWrapper(bool middlewarePresent)
        {
        }

        public string ReaderName => null;

        public int Channel => 0;

        public bool IsCardInserted => false;

        public bool IsCardReady => false;

        public event EventHandler CardInserted;
        public event EventHandler CardReady;
        public event EventHandler CardRemoved;

        public IList<KeyValuePair<KeyUsage, byte[]>> ReadCertificates()
        {
            throw new InvalidOperationException("No card middleware.");
        }

        public bool VerifyPin(SecureString pin, out int triesLeft)
        {
            throw new InvalidOperationException("No card middleware.");
        }

        public byte[] Sign(KeyUsage key, byte[] digestInfo)
        {
            throw new InvalidOperationException("No card middleware.");
        }

        public void ResetSecurityState()
        {
        }
    }
}

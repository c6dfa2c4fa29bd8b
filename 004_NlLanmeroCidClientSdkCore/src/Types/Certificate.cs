using System;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    /// <summary>
    /// A certificate as it travels between the core and the proxies: the Base64 DER value and the
    /// key it belongs to.
    /// </summary>
    internal class Certificate
    {
        public Certificate()
        {
        }

        public Certificate(string rawValue, KeyUsage keyUsage)
        {
            RawValue = rawValue;
            KeyUsage = keyUsage;
        }

        public Certificate(byte[] rawValue, KeyUsage keyUsage)
        {
            RawValue = Convert.ToBase64String(rawValue);
            KeyUsage = keyUsage;
        }

        public string RawValue { get; set; }

        public KeyUsage KeyUsage { get; set; }
    }
}

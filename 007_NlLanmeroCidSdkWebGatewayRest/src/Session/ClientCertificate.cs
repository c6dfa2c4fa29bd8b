/*
 * Holds a certificate's raw bytes together with its KeyUsage, stored as given and settable only
 * from inside the assembly.
 */
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;

namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Session
{
    internal class ClientCertificate
    {
        public ClientCertificate(byte[] rawData, KeyUsage keyUsage)
        {
            RawData = rawData;
            KeyUsage = keyUsage;
        }

        public byte[] RawData { get; internal set; }

        public KeyUsage KeyUsage { get; internal set; }
    }
}

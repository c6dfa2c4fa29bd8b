/*
 * Bit flags for certificate key usages; the values equal those of CertificateKeyUsageFilter.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    [Flags]
    public enum KeyUsage
    {
        ClientAuthentication = 0x02,
        NonRepudiation = 0x04
    }
}

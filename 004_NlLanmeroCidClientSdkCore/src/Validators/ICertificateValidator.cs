/*
 * Checks a certificate given as raw bytes, as a string or as an X509Certificate2, and each
 * overload returns a list of CertificateWarning values.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Validators
{
    internal interface ICertificateValidator
    {
        List<CertificateWarning> Validate(byte[] certificateBytes);

        List<CertificateWarning> Validate(string certificate);

        List<CertificateWarning> Validate(X509Certificate2 certificate);
    }
}

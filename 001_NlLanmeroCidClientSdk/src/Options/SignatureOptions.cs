/*
 * Signature settings: a format, a hash algorithm, an internal hash flag, a certificate filter and
 * a property bag.
 */
using System.Collections.Generic;

namespace Nl.Lanmero.Cid.Client.Sdk.Options
{
    public class SignatureOptions
    {
        internal SignatureOptions(string format, string hashAlgorithm, bool hash,
            Dictionary<string, string> propertyBag)
        {
            // Both constructors create a fresh filter, so CertificateFilter starts at
            // ClientAuthentication on this path too.
            CertificateFilter = new CertificateFilter();
            Format = format;
            HashAlgorithm = hashAlgorithm;
            Hash = hash;
            PropertyBag = propertyBag;
        }

        public SignatureOptions()
        {
            CertificateFilter = new CertificateFilter();
            PropertyBag = new Dictionary<string, string>();
            // Defaults to "sha-1", while Format stays null and Hash stays false.
            HashAlgorithm = "sha-1";
        }

        public string Format { get; set; }

        public string HashAlgorithm { get; set; }

        internal bool Hash { get; set; }

        public CertificateFilter CertificateFilter { get; set; }

        public Dictionary<string, string> PropertyBag { get; set; }
    }
}

/*
 * Signing settings: output format, hash algorithm name, whether to hash, which key to use, and
 * extra properties.
 */
using System.Collections.Generic;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types.Options
{
    internal class SignatureOptions
    {
        /// <summary>
        /// Defaults to "sha-1", a client-authentication filter and an empty property bag.
        /// </summary>
        public SignatureOptions()
        {
            CertificateFilter = new CertificateFilter();
            PropertyBag = new Dictionary<string, string>();
            HashAlgorithm = "sha-1";
        }

        public SignatureOptions(string format, string hashAlgorithm, bool hash, Dictionary<string, string> propertyBag)
        {
            // Each constructor makes a fresh filter, so the key starts at client authentication
            // either way.
            CertificateFilter = new CertificateFilter();
            Format = format;
            HashAlgorithm = hashAlgorithm;
            Hash = hash;
            // Unlike the display options, a null bag is replaced by an empty one here.
            PropertyBag = propertyBag ?? new Dictionary<string, string>();
        }

        /// <summary>
        /// The parameterless constructor leaves Format null and Hash false.
        /// </summary>
        public string Format { get; set; }

        public string HashAlgorithm { get; set; }

        public bool Hash { get; set; }

        public CertificateFilter CertificateFilter { get; set; }

        public Dictionary<string, string> PropertyBag { get; set; }
    }
}

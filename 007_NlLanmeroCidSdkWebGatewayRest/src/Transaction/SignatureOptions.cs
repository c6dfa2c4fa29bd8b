using System.Collections.Generic;
using System.Text.Json.Serialization;
using Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.JsonConverters;

namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Transaction
{
    /// <summary>
    /// Every constructor creates a default certificate filter, so the key usage is always present.
    /// </summary>
    public class SignatureOptions
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SignatureOptions"/> class.
        /// </summary>
        /// <param name="format">The format.</param>
        /// <param name="hashAlgorithm">The hash algorithm.</param>
        /// <param name="hash">if set to <c>true</c> the caller has provided sha256 values over attachements resulting in hash tags.</param>
        /// <param name="propertyBag">The property bag.</param>
        public SignatureOptions(string format, string hashAlgorithm, bool hash, Dictionary<string, string> propertyBag)
        {
            // Defaults to client-authentication usage; set the filter afterwards to change it.
            CertificateFilter = new CertificateFilter();
            Format = format;
            HashAlgorithm = hashAlgorithm;
            Hash = hash;
            // A null bag becomes empty so callers can always add to it.
            PropertyBag = propertyBag ?? new Dictionary<string, string>();
        }

        public SignatureOptions()
        {
            PropertyBag = new Dictionary<string, string>();
            CertificateFilter= new CertificateFilter();
        }

        public string Format { get; set; }
        public string HashAlgorithm { get; set; }
        public bool Hash { get; set; }

        [JsonConverter(typeof(DictionaryConverter<string, string>))]
        public Dictionary<string, string> PropertyBag { get; set; }

        public CertificateFilter CertificateFilter { get; set; }
    }
}

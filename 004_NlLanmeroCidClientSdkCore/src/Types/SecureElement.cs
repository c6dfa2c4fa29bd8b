using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    /// <summary>
    /// The certificates, metadata and attributes of a card or remote signer, as the proxies report
    /// them.
    /// </summary>
    internal class SecureElement
    {
        public SecureElement()
        {
            MetaData = new Dictionary<string, string>();
            Certificates = new List<Certificate>();
        }

        public SecureElement(IDictionary<string, string> metaData, List<Certificate> certificates)
        {
            MetaData = new Dictionary<string, string>(metaData ?? new Dictionary<string, string>());
            Certificates = certificates;
        }

        public SecureElement(IDictionary<string, string> metaData, List<Certificate> certificates, List<Attribute> attributes)
            : this(metaData, certificates)
        {
            Attributes = attributes;
        }

        public IDictionary<string, string> MetaData { get; set; }

        public List<Certificate> Certificates { get; set; }

        public List<Attribute> Attributes { get; set; }

        /// <summary>
        /// The first client-authentication certificate, or null; derived, so never serialized.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        [IgnoreDataMember]
        public Certificate AuthenticationCertificate =>
            Certificates?.FirstOrDefault(p => p.KeyUsage == KeyUsage.ClientAuthentication);
    }
}

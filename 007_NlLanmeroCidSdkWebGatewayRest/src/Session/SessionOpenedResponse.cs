using System;
using System.Collections.Generic;

namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Session
{
    /// <summary>
    /// The signer's certificates, attributes and metadata of an opened session; also the shape of
    /// GET /v1/sessions/{id}.
    /// </summary>
    internal class SessionOpenedResponse
    {
        public Guid SessionId { get; set; }

        public List<ClientCertificate> SignerClientCertificates { get; set; }

        public List<SignerAttribute> SignerAttributes { get; set; }

        public List<ClientCertificateMetadataItem> MetaData { get; set; }
    }
}

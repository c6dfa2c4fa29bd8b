/*
 * Groups a list of ClientCertificate entries with a list of key/value metadata items; the
 * constructor keeps both list references as passed, without copying or null checks.
 */
using System.Collections.Generic;

namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Session
{
    internal class ClientCertificateBag
    {
        public ClientCertificateBag(List<ClientCertificate> certificates, List<ClientCertificateMetadataItem> metadata)
        {
            Certificates = certificates;
            Metadata = metadata;
        }

        public List<ClientCertificate> Certificates { get; internal set; }

        public List<ClientCertificateMetadataItem> Metadata { get; internal set; }
    }
}

using System.Collections.Generic;

namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Session
{
    /// <summary>
    /// An attribute of the signer as the gateway reports it.
    /// </summary>
    internal class SignerAttribute
    {
        public string Content { get; set; }

        public string DomainURA { get; set; }

        public string CertificateType { get; set; }

        public Dictionary<string, string> Values { get; set; }
    }
}

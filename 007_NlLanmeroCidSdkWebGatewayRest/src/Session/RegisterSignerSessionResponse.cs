using System;

namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Session
{
    /// <summary>
    /// Answer of POST /v1/sessions/attach; the names are those of the wire.
    /// </summary>
    internal class RegisterSignerSessionResponse
    {
        public Guid sessionId { get; set; }

        public string applicationName { get; set; }

        public string applicantCertificate { get; set; }

        public string applicantSignature { get; set; }

        public string serverSignature { get; set; }
    }
}

using System;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    /// <summary>
    /// What the gateway tells a signer about the applicant behind a nonce.
    /// </summary>
    internal class NonceInformation
    {
        public NonceInformation()
        {
        }

        public Guid SessionId { get; set; }

        public string Nonce { get; set; }

        public string ApplicantCertificate { get; set; }

        public string ApplicantSignature { get; set; }

        public string ApplicationName { get; set; }

        public string ServerCertificate { get; set; }

        public string ServerSignature { get; set; }

        public DateTime ServerDataTime { get; set; }
    }
}

/*
 * Internal record of a nonce lookup result: the session, the nonce, applicant and server
 * certificates with their signatures, the server time and a trusted flag.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    class NonceInformation
    {
        public NonceInformation()
        {
        }

        public Guid SessionId { get; internal set; }

        public string Nonce { get; internal set; }

        public string ApplicantCertificate { get; internal set; }

        public string ApplicantSignature { get; internal set; }

        public string ApplicationName { get; set; }

        public string ServerCertificate { get; internal set; }

        public string ServerSignature { get; internal set; }

        public DateTime ServerDataTime { get; internal set; }

        public bool Trusted { get; internal set; }
    }
}

/*
 * Immutable request body pairing a nonce with the client certificates. Both are set once in the
 * constructor and exposed read-only.
 */
namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Session
{
    /// <summary>
    /// Body of POST /v1/sessions/attach.
    /// </summary>
    internal class RegisterSignerSessionRequest
    {
        /// <summary>
        /// Neither argument is checked for null.
        /// </summary>
        public RegisterSignerSessionRequest(string nonce, ClientCertificateBag clientCertificateBag)
        {
            Nonce = nonce;
            ClientCertificateBag = clientCertificateBag;
        }

        public string Nonce { get; }

        public ClientCertificateBag ClientCertificateBag { get; }
    }
}

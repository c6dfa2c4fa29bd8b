/*
 * Contract for a cache of certificate chains. Chains are registered from strings, bytes or an
 * X509Chain, checked for by certificate or raw bytes, and looked up by issuer.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core.Caching
{
    using System.Collections.Generic;
    using System.Security.Cryptography.X509Certificates;

    internal interface IChainCache
    {
        bool ContainsChainFor(X509Certificate2 certificate);

        bool ContainsChainFor(byte[] rawCertificate);

        IEnumerable<X509Certificate2> GetChainFor(string issuer);

        void RegisterChainFor(string rawCertificate, IEnumerable<string> rawChain);

        void RegisterChainFor(byte[] rawCertificate, IEnumerable<byte[]> rawChain);

        void RegisterChainFor(X509Certificate2 rawCertificate, X509Chain chain);
    }
}

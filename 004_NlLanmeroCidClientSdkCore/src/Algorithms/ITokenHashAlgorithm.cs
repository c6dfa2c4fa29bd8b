/*
 * Extends the hash contract with the digest and signing URIs written into signature templates, and
 * a step that prefixes raw digests in bytes or base64.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core.Algorithms
{
    internal interface ITokenHashAlgorithm
        : IHashAlgorithm
    {
        string AlgorithmReference { get; }

        string SigningAlgorithmReference { get; }

        string AddDigestInfo(string digest);

        byte[] AddDigestInfo(byte[] digest);
    }
}

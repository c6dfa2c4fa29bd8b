/*
 * Supplies SHA-256 under the key "sha-256", together with the SHA-256 digest and RSA-SHA256
 * signing URIs that the assemblers write into SignedInfo. Each Hash call creates its own
 * SHA256Managed. AddDigestInfo prefixes a raw 32-byte digest with the fixed DigestInfo bytes, in
 * binary or base64 form.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core.Algorithms
{
    using System;
    using System.IO;
    using System.Security.Cryptography;

    internal class Token1Sha256HashAlgorithm
        : ITokenHashAlgorithm
    {
        public Token1Sha256HashAlgorithm()
        {
            AlgorithmReference = "http://www.w3.org/2001/04/xmlenc#sha256";
            SigningAlgorithmReference = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
        }

        public string Key { get => "sha-256"; }

        /// <summary>
        /// Returns a new 19-byte array on every read, so changing the result cannot affect later
        /// calls.
        /// </summary>
        public static byte[] DigestInfo
        {
            get
            {
                return new byte[]
                {
                    0x30, 0x31, 0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20
                };
            }
        }
        public byte[] Hash(byte[] data)
        {
            var algorithm = new SHA256Managed();
            return algorithm.ComputeHash(data);
        }

        /// <summary>
        /// Reads the stream from its current position to the end.
        /// </summary>
        public byte[] Hash(Stream data)
        {
            var algorithm = new SHA256Managed();
            return algorithm.ComputeHash(data);
        }

        public byte[] AddDigestInfo(byte[] digestBytes)
        {
            // Only a 32-byte digest is prefixed, giving 19 + 32 = 51 bytes. Any other length,
            // including an already prefixed value, is returned unchanged.
            if (digestBytes.Length != 32)
            {
                return digestBytes;
            }

            var digestInfo = DigestInfo;
            var digest = new byte[digestInfo.Length + digestBytes.Length];
            Buffer.BlockCopy(digestInfo, 0, digest, 0, digestInfo.Length);
            Buffer.BlockCopy(digestBytes, 0, digest, digestInfo.Length, digestBytes.Length);
            return digest;
        }

        public string AddDigestInfo(string digest)
        {
            // Invalid base64 throws FormatException.
            var bytes = Convert.FromBase64String(digest);
            return Convert.ToBase64String(AddDigestInfo(bytes));
        }

        public string AlgorithmReference { get; set; }

        public string SigningAlgorithmReference { get; set; }
    }
}

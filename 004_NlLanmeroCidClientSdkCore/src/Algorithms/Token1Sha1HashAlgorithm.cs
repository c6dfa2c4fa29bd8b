/*
 * Supplies SHA-1 under the key "sha-1", together with the SHA-1 digest and RSA-SHA1 signing URIs
 * that the assemblers write into SignedInfo. Each Hash call creates its own SHA1Managed.
 * AddDigestInfo prefixes a raw 20-byte digest with the fixed DigestInfo bytes, in binary or base64
 * form.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core.Algorithms
{
    using System;
    using System.IO;
    using System.Security.Cryptography;

    internal class Token1Sha1HashAlgorithm
        : ITokenHashAlgorithm
    {
        public Token1Sha1HashAlgorithm()
        {
            AlgorithmReference = "http://www.w3.org/2000/09/xmldsig#sha1";
            SigningAlgorithmReference = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
        }

        public string Key { get => "sha-1"; }

        public byte[] Hash(byte[] data)
        {
            var algorithm = new SHA1Managed();
            return algorithm.ComputeHash(data);
        }

        /// <summary>
        /// Reads the stream from its current position to the end.
        /// </summary>
        public byte[] Hash(Stream data)
        {
            var algorithm = new SHA1Managed();
            return algorithm.ComputeHash(data);
        }

        /// <summary>
        /// Returns a new 15-byte array on every read, so changing the result cannot affect later
        /// calls.
        /// </summary>
        public static byte[] DigestInfo
        {
            get
            {
                return new byte[]
                           {
                               0x30, 0x21, 0x30, 0x09, 0x06, 0x05, 0x2B, 0x0E, 0x03, 0x02, 0x1A, 0x05, 0x00, 0x04, 0x14
                           };
            }
        }
        public byte[] AddDigestInfo(byte[] digestBytes)
        {
            // Only a 20-byte digest is prefixed, giving 15 + 20 = 35 bytes. Any other length,
            // including an already prefixed value, is returned unchanged.
            if (digestBytes.Length != 20)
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

        public string AlgorithmReference { get; }
        public string SigningAlgorithmReference { get; set; }
    }
}

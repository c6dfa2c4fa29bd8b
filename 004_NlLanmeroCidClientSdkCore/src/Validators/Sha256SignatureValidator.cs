/*
 * SHA-256 counterpart of the SHA-1 validator. It checks an RSA PKCS#1 v1.5 signature over a hash
 * using the key of the given certificate, after removing a leading DigestInfo prefix from
 * Token1Sha256HashAlgorithm, since VerifyHash supplies that prefix on its own.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Nl.Lanmero.Cid.Client.Sdk.Core.Algorithms;
using Nl.Lanmero.Cid.Client.Sdk.Options;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Validators
{
    internal class Sha256SignatureValidator : ISignatureValidator
    {
        public Sha256SignatureValidator(SignatureValidationOptions signatureValidationOptions)
        {
            SignatureValidationOptions = signatureValidationOptions;
        }
        
        private SignatureValidationOptions SignatureValidationOptions { get; }
        
        public bool IsValid(byte[] hash, byte[] rawCertificate, byte[] signature)
        {

            // The prefix is removed from a copy, never from the array the caller passed in.
            var fixedHash = new byte[hash.Length];
            hash.CopyTo(fixedHash, 0);
            
            if(ContainsDigestInfo(fixedHash))
            {
                fixedHash = RemoveDigestInfo(fixedHash);
            }

            // Both the certificate and its RSA key are disposed when the method returns.
            using var x509Cert = new X509Certificate2(rawCertificate);
            using var pubKey = x509Cert.GetRSAPublicKey();
            return pubKey.VerifyHash(fixedHash, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            
        }

        /// <summary>
        /// Always removes exactly 19 leading bytes; a 51-byte input leaves 32.
        /// </summary>
        private byte[] RemoveDigestInfo(byte[] hash)
        {
            var digestInfoLength = 19;
            var fixedHash = new byte[hash.Length - digestInfoLength];
            Buffer.BlockCopy(hash, digestInfoLength, fixedHash, 0, hash.Length - digestInfoLength);
            return fixedHash;
        }
        
        
        /// <summary>
        /// Inputs shorter than the prefix cannot contain it; longer ones are matched on their first
        /// bytes only.
        /// </summary>
        private bool ContainsDigestInfo(byte[] hash)
        {
            if (hash.Length < Token1Sha256HashAlgorithm.DigestInfo.Length)
            {
                return false;
            }
            
            var check = new byte[Token1Sha256HashAlgorithm.DigestInfo.Length];
            Buffer.BlockCopy(hash, 0, check, 0, Token1Sha256HashAlgorithm.DigestInfo.Length);
            
            var contains = Token1Sha256HashAlgorithm.DigestInfo.SequenceEqual(check);
            return contains;
        }

        public bool Enabled => SignatureValidationOptions.ValidateSignatures;
    }
}

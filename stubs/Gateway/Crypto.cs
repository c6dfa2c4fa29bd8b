// Stand-in for the signing gateway server, used by the tests and the example.
// The checks the gateway performs: the applicant's CMS over the nonce, the server's own CMS, and
// every returned signature against the signer's certificates.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace Security.Stubs.Gateway
{
    internal static class Crypto
    {
        private static readonly byte[] Sha256Prefix = Convert.FromHexString("3031300d060960864801650304020105000420");
        private static readonly byte[] Sha1Prefix = Convert.FromHexString("3021300906052b0e03021a05000414");

        /// <summary>An ephemeral self-signed certificate, made at start, that signs serverSignature.</summary>
        public static X509Certificate2 CreateServerCertificate()
        {
            var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=Signing gateway stand-in", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
            return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
        }

        /// <summary>
        /// Verifies the applicant's CMS: not detached, signature valid, content equal to the issued
        /// nonce. Returns the signer certificate (base64 DER), or null when any check fails.
        /// </summary>
        public static string VerifyNonce(string cmsBase64, byte[] nonce)
        {
            try
            {
                var cms = new SignedCms();
                cms.Decode(Convert.FromBase64String(cmsBase64 ?? ""));
                if (cms.Detached || cms.SignerInfos.Count == 0) return null;
                cms.CheckSignature(true);
                if (!cms.ContentInfo.Content.AsSpan().SequenceEqual(nonce)) return null;
                var certificate = cms.SignerInfos[0].Certificate;
                return certificate == null ? null : Convert.ToBase64String(certificate.RawData);
            }
            catch (Exception e) when (e is CryptographicException || e is FormatException)
            {
                return null;
            }
        }

        /// <summary>A CMS (content attached, signing time now) over <paramref name="content"/> by the server certificate.</summary>
        public static string ServerSign(X509Certificate2 serverCertificate, byte[] content)
        {
            var cms = new SignedCms(new ContentInfo(content), false);
            var signer = new CmsSigner(serverCertificate) { IncludeOption = X509IncludeOption.EndCertOnly };
            signer.SignedAttributes.Add(new Pkcs9SigningTime(DateTime.UtcNow));
            cms.ComputeSignature(signer);
            return Convert.ToBase64String(cms.Encode());
        }

        public static bool IsCertificate(string base64)
        {
            using var c = Load(base64);
            return c != null;
        }

        /// <summary>The subject common name of the certificate, or null.</summary>
        public static string CommonName(string base64)
        {
            using var c = Load(base64);
            return c?.GetNameInfo(X509NameType.SimpleName, false);
        }

        private static X509Certificate2 Load(string base64)
        {
            try { return X509CertificateLoader.LoadCertificate(Convert.FromBase64String(base64 ?? "")); }
            catch (Exception e) when (e is CryptographicException || e is FormatException) { return null; }
        }

        /// <summary>
        /// hash = base64-decode(request data) with a SHA-256/SHA-1 DigestInfo prefix stripped; the
        /// algorithm follows the hash length (20 → SHA-1, 32 → SHA-256), else the bag's name. True
        /// when the PKCS#1 v1.5 signature verifies under any of the certificates.
        /// </summary>
        public static bool VerifyHash(string requestData, string signature, string hashAlgorithm, IEnumerable<Cert> certificates)
        {
            byte[] hash, sig;
            try { hash = Convert.FromBase64String(requestData ?? ""); sig = Convert.FromBase64String(signature ?? ""); }
            catch (FormatException) { return false; }
            if (hash.Length == Sha256Prefix.Length + 32 && hash.AsSpan().StartsWith(Sha256Prefix)) hash = hash[Sha256Prefix.Length..];
            else if (hash.Length == Sha1Prefix.Length + 20 && hash.AsSpan().StartsWith(Sha1Prefix)) hash = hash[Sha1Prefix.Length..];
            var sha1 = hash.Length == 20 || (hash.Length != 32 && (hashAlgorithm ?? "").Replace("-", "").Equals("sha1", StringComparison.OrdinalIgnoreCase));
            var algorithm = sha1 ? HashAlgorithmName.SHA1 : HashAlgorithmName.SHA256;
            foreach (var c in certificates ?? Enumerable.Empty<Cert>())
            {
                using var certificate = Load(c.RawValue);
                using var rsa = certificate?.GetRSAPublicKey();
                try
                {
                    if (rsa != null && rsa.VerifyHash(hash, sig, algorithm, RSASignaturePadding.Pkcs1)) return true;
                }
                catch (CryptographicException)
                {
                    // not this certificate
                }
            }
            return false;
        }
    }
}

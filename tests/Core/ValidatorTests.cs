/*
 * Tests the signature and certificate validators with keys and certificates built in memory. The
 * signature test signs a digest and expects the matching validator to accept it, then to reject it
 * once one byte has changed. The certificate tests issue leaf certificates from a throwaway root
 * and compare DefaultCertificateValidator's warning lists for expiry, for disabled or inconclusive
 * online revocation, and for offline revocation files, where only the newest current list signed
 * by the real issuer decides.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Nl.Lanmero.Cid.Client.Sdk;
using Nl.Lanmero.Cid.Client.Sdk.Core;
using Nl.Lanmero.Cid.Client.Sdk.Core.Caching;
using Nl.Lanmero.Cid.Client.Sdk.Core.Validators;
using Nl.Lanmero.Cid.Client.Sdk.Options;
using Xunit;

namespace Security.Tests.Core
{
    public class ValidatorTests
    {
        [Theory]
        [InlineData("sha-1")]
        [InlineData("sha-256")]
        public void SignatureValidatorsAcceptTheRightSignatureOnly(string algorithm)
        {
            using var key = RSA.Create(2048);
            var certificate = new CertificateRequest("CN=signer", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            var name = algorithm == "sha-1" ? HashAlgorithmName.SHA1 : HashAlgorithmName.SHA256;
            ISignatureValidator validator = algorithm == "sha-1"
                ? new Sha1SignatureValidator(new SignatureValidationOptions())
                : new Sha256SignatureValidator(new SignatureValidationOptions());
            var hash = algorithm == "sha-1" ? SHA1.HashData(new byte[] { 1, 2, 3 }) : SHA256.HashData(new byte[] { 1, 2, 3 });
            var signature = key.SignHash(hash, name, RSASignaturePadding.Pkcs1);

            Assert.True(validator.IsValid(hash, certificate.RawData, signature));
            // Flipping every bit of the first byte breaks the digest, so the same signature must
            // now fail.
            hash[0] ^= 0xff;
            Assert.False(validator.IsValid(hash, certificate.RawData, signature));
        }

        [Fact]
        public void CertificateValidatorReportsExpiryAndUncheckedRevocation()
        {
            using var caKey = RSA.Create(2048);
            var caRequest = new CertificateRequest("CN=Test Root", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Marks the root as a CA with a critical basic constraints extension, so it can act as
            // the leaf's issuer in a chain.
            caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            using var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddYears(-2), DateTimeOffset.UtcNow.AddYears(2));
            // Each leaf gets a new key and a serial number made from a random Guid.
            X509Certificate2 Leaf(DateTimeOffset notBefore, DateTimeOffset notAfter) =>
                new CertificateRequest("CN=leaf", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                    .Create(ca, notBefore, notAfter, Guid.NewGuid().ToByteArray());
            // The root is given as an extra trust collection, and revocation checking is switched
            // off.
            var validator = new DefaultCertificateValidator(
                new SignatureValidationOptions { RevocationValidationType = RevocationValidationType.Disabled },
                new ChainCache(), new X509Certificate2Collection(ca));

            // With revocation disabled, even a valid leaf yields RevocationNotChecked. A leaf that
            // expired yesterday adds AfterValidTimeSpan ahead of it, and Assert.Equal also checks
            // that order.
            Assert.Equal(new[] { CertificateWarning.RevocationNotChecked },
                validator.Validate(Leaf(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30))));
            Assert.Equal(new[] { CertificateWarning.AfterValidTimeSpan, CertificateWarning.RevocationNotChecked },
                validator.Validate(Leaf(DateTimeOffset.UtcNow.AddDays(-30), DateTimeOffset.UtcNow.AddDays(-1))));
        }

        [Fact]
        public void UnknownRevocationStatusIsNoTrustWarning()
        {
            using var caKey = RSA.Create(2048);
            // The Guid makes the subject unique, so this root cannot clash with another entry in
            // the user's store.
            var caRequest = new CertificateRequest("CN=Test Trusted Root " + Guid.NewGuid(), caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            using var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddYears(-2), DateTimeOffset.UtcNow.AddYears(2));
            using var leaf = new CertificateRequest("CN=leaf", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30), new byte[] { 5, 6, 7, 8 });
            // The root goes into the current user's Root store, so chain building trusts it
            // without an extra collection; the finally block removes it again.
            using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            root.Open(OpenFlags.ReadWrite);
            root.Add(ca);
            try
            {
                var validator = new DefaultCertificateValidator(
                    new SignatureValidationOptions { RevocationValidationType = RevocationValidationType.Online },
                    new ChainCache(), new X509Certificate2Collection());
                // The leaf has no revocation location, so an online check cannot reach a result,
                // and the validator reports this as RevocationNotChecked rather than a trust
                // failure.
                Assert.Equal(new[] { CertificateWarning.RevocationNotChecked }, validator.Validate(leaf));
            }
            finally
            {
                root.Remove(ca);
            }
        }

        [Fact]
        public void OfflineRevocationTrustsOnlyTheNewestCurrentListItsIssuerSigned()
        {
            using var caKey = RSA.Create(2048);
            var caRequest = new CertificateRequest("CN=Test Root", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            // CrlSign key usage lets revocation lists signed by this root be accepted for its
            // leaves.
            caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            using var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddYears(-2), DateTimeOffset.UtcNow.AddYears(2));
            using var otherKey = RSA.Create(2048);
            // The impostor has the same subject name but a different key, so its list matches the
            // issuer by name while its signature does not verify.
            using var impostor = new CertificateRequest("CN=Test Root", otherKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1) { CertificateExtensions = { new X509BasicConstraintsExtension(true, false, 0, true) } }
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddYears(-2), DateTimeOffset.UtcNow.AddYears(2));
            using var leaf = new CertificateRequest("CN=leaf", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30), new byte[] { 1, 2, 3, 4 });
            var now = DateTimeOffset.UtcNow;
            // Builds a DER revocation list signed by the given issuer, with the list number and
            // update window given, optionally listing the leaf as revoked.
            byte[] Crl(X509Certificate2 issuer, int number, DateTimeOffset thisUpdate, DateTimeOffset nextUpdate, bool revokeLeaf = false)
            {
                var builder = new CertificateRevocationListBuilder();
                if (revokeLeaf) builder.AddEntry(leaf);
                return builder.Build(issuer, number, nextUpdate, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1, thisUpdate);
            }
            List<CertificateWarning> Validate(params byte[][] crls)
            {
                // Each call writes its lists into a new temporary folder as 0.crl, 1.crl and so
                // on, so the cases do not see each other's files.
                var folder = Directory.CreateTempSubdirectory().FullName;
                for (var i = 0; i < crls.Length; i++) File.WriteAllBytes(Path.Combine(folder, i + ".crl"), crls[i]);
                return new DefaultCertificateValidator(
                    new SignatureValidationOptions { RevocationValidationType = RevocationValidationType.OfflineFile, RevocationValidationDataPath = folder },
                    new ChainCache(), new X509Certificate2Collection(ca)).Validate(leaf);
            }

            // A single current list that does not name the leaf gives no warnings at all.
            Assert.Empty(Validate(Crl(ca, 1, now.AddDays(-1), now.AddDays(7))));
            // List 1 expired ten days ago, while list 2 is current and revokes the leaf; the newer
            // current list decides, giving Revoked.
            Assert.Equal(new[] { CertificateWarning.Revoked }, Validate(Crl(ca, 1, now.AddDays(-20), now.AddDays(-10)), Crl(ca, 2, now.AddDays(-1), now.AddDays(7), true)));
            // With only an expired list, revocation is treated as unchecked instead of passed.
            Assert.Equal(new[] { CertificateWarning.RevocationNotChecked }, Validate(Crl(ca, 1, now.AddDays(-20), now.AddDays(-10))));
            // A list signed by the impostor key is ignored, so revocation again counts as
            // unchecked.
            Assert.Equal(new[] { CertificateWarning.RevocationNotChecked }, Validate(Crl(impostor, 1, now.AddDays(-1), now.AddDays(7))));
        }
    }
}

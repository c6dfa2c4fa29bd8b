using System;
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
            hash[0] ^= 0xff;
            Assert.False(validator.IsValid(hash, certificate.RawData, signature));
        }

        [Fact]
        public void CertificateValidatorReportsExpiryAndUncheckedRevocation()
        {
            using var caKey = RSA.Create(2048);
            var caRequest = new CertificateRequest("CN=Test Root", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            using var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddYears(-2), DateTimeOffset.UtcNow.AddYears(2));
            X509Certificate2 Leaf(DateTimeOffset notBefore, DateTimeOffset notAfter) =>
                new CertificateRequest("CN=leaf", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                    .Create(ca, notBefore, notAfter, Guid.NewGuid().ToByteArray());
            var validator = new DefaultCertificateValidator(
                new SignatureValidationOptions { RevocationValidationType = RevocationValidationType.Disabled },
                new ChainCache(), new X509Certificate2Collection(ca));

            Assert.Equal(new[] { CertificateWarning.RevocationNotChecked },
                validator.Validate(Leaf(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30))));
            Assert.Equal(new[] { CertificateWarning.AfterValidTimeSpan, CertificateWarning.RevocationNotChecked },
                validator.Validate(Leaf(DateTimeOffset.UtcNow.AddDays(-30), DateTimeOffset.UtcNow.AddDays(-1))));
        }
    }
}

/*
 * Checks that each XML token assembler turns a request bag into a bare digest to sign, then wraps
 * a signature made elsewhere back into XML that SignedXml can verify. For each of the three token
 * profiles and both hash names, the test prepares a bag and signs the returned digest with the key
 * of a fresh self-signed certificate. It then assembles the signed XML, verifies it, and confirms
 * that RecalculateHash and ParseSignature give back the same digest and signature. A second test
 * shows that the hash-1 assembler passes data and signatures through untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text.RegularExpressions;
using System.Xml;
using Nl.Lanmero.Cid.Client.Sdk.Core.Algorithms;
using Nl.Lanmero.Cid.Client.Sdk.Core.Assemblers;
using Nl.Lanmero.Cid.Client.Sdk.Core.Templates;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;
using Xunit;

namespace Security.Tests.Core
{
    public class AssemblerTests
    {
        /// <summary>
        /// The signed element carries a prefixed wsu:Id, which base SignedXml cannot resolve;
        /// IdSignedXml below exists for this input.
        /// </summary>
        private const string Token1Input =
            "<soap:Header xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:ao=\"http://www.aortarelease.nl/805/\" " +
            "xmlns:wsu=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\">\n" +
            "  <ao:authenticationTokens>\n    <ao:signedData wsu:Id=\"_signed1\"><ao:value>hello</ao:value></ao:signedData>\n" +
            "  </ao:authenticationTokens>\n</soap:Header>";

        private const string Token2Input =
            "<saml:Assertion xmlns:saml=\"urn:oasis:names:tc:SAML:2.0:assertion\" ID=\"_a1\" Version=\"2.0\" IssueInstant=\"2024-01-01T00:00:00.000Z\">" +
            "<saml:Issuer>issuer</saml:Issuer>\n  <saml:Subject><saml:NameID>someone</saml:NameID></saml:Subject>\n</saml:Assertion>";

        /// <summary>
        /// Every assembler gets its own fresh map, keyed by the hash names the bag carries.
        /// </summary>
        private static Dictionary<string, ITokenHashAlgorithm> HashAlgorithms() => new()
        {
            { "sha-1", new Token1Sha1HashAlgorithm() },
            { "sha-256", new Token1Sha256HashAlgorithm() },
        };

        [Theory]
        [InlineData("token-1", "sha-1")]
        [InlineData("token-1", "sha-256")]
        [InlineData("token-2", "sha-1")]
        [InlineData("token-2", "sha-256")]
        [InlineData("token-3", "sha-1")]
        [InlineData("token-3", "sha-256")]
        public void TokenProfile_PreparedSignedAndAssembled_VerifiesAndReadsBack(string profile, string hashAlgorithm)
        {
            using var rsa = RSA.Create(2048);
            using var certificate = CreateCertificate(rsa);
            // The default arm is the token-3 case, since the theory passes only three profile
            // names.
            IAssembler assembler = profile switch
            {
                "token-1" => new Token1Assembler(HashAlgorithms()),
                "token-2" => new Token2Assembler(HashAlgorithms()),
                _ => new Token3Assembler(HashAlgorithms()),
            };
            var input = profile switch
            {
                "token-1" => Token1Input,
                "token-2" => Token2Input,
                // The scan token template is a complete token-3 input once its placeholders are filled.
                _ => Regex.Replace(Token3Template.Value, @"\{(\w+)\}", m => m.Groups[1].Value + "1"),
            };

            var request = new SignDataRequest(Guid.NewGuid(), input, "ref");
            var bag = new SignDataRequestBag(profile, hashAlgorithm);
            bag.Add(request);
            // Prepare works in place: it returns the same bag, switches its profile to hash-1,
            // keeps the old profile in RequestOptions and replaces each request's Data with a
            // base64 digest.
            var prepared = assembler.Prepare(bag, certificate.RawData);

            Assert.Same(bag, prepared);
            Assert.Equal("hash-1", bag.Profile);
            Assert.Equal(profile, bag.RequestOptions.OriginalProfile);
            var digest = Convert.FromBase64String(request.Data);
            // The digest length shows which hash was used: 20 bytes for SHA-1, 32 for SHA-256.
            Assert.Equal(hashAlgorithm == "sha-1" ? 20 : 32, digest.Length);

            var hashName = hashAlgorithm == "sha-1" ? HashAlgorithmName.SHA1 : HashAlgorithmName.SHA256;
            // SignHash signs the prepared digest as it is, without hashing it again, which is what
            // the assembler expects of an external signer.
            var signature = Convert.ToBase64String(rsa.SignHash(digest, hashName, RSASignaturePadding.Pkcs1));
            var signedBag = new SignedDataBag(Guid.NewGuid()) { new SignedData(Guid.NewGuid(), request.Id, signature, "ref") };
            // Single requires the signed bag to come back with exactly one entry, holding the
            // complete signed XML.
            var signedXml = assembler.Assemble(signedBag, bag, certificate.RawData).Values.Single().Data;

            // Whitespace must be kept, because the inputs contain newlines and indentation inside
            // the signed content; dropping them would change the canonical bytes and the digest
            // check would fail.
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(signedXml);
            var verifier = new IdSignedXml(document);
            verifier.LoadXml((XmlElement)document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            // Passing true checks only the signature value against the certificate's key, so the
            // untrusted self-signed certificate does not fail chain validation.
            Assert.True(verifier.CheckSignature(certificate, true));

            if (profile != "token-3")
            {
                // The issuer's organizationIdentifier is written as 2.5.4.97 with a UTF-8 hex value.
                var issuerName = document.GetElementsByTagName("X509IssuerName", SignedXml.XmlDsigNamespaceUrl)[0].InnerText;
                Assert.Contains("2.5.4.97=#0c0e4e54524e4c2d3330323035343632", issuerName);
            }

            // Recalculating from the original input and the signed XML must reproduce exactly the
            // digest Prepare produced.
            Assert.Equal(request.Data, assembler.RecalculateHash(input, signedXml, hashAlgorithm));
            Assert.Equal(signature, assembler.ParseSignature(signedXml));
        }

        [Fact]
        public void Hash1_PassesThrough()
        {
            // For hash-1 the data is already a digest, so a null certificate is accepted and both
            // Prepare and Assemble return the objects they were given.
            var assembler = new Hash1Assembler();
            var request = new SignDataRequest(Guid.NewGuid(), "aGFzaA==", "ref");
            var bag = new SignDataRequestBag("hash-1", "sha-256");
            bag.Add(request);
            var signedBag = new SignedDataBag(Guid.NewGuid()) { new SignedData(Guid.NewGuid(), request.Id, "c2ln", "ref") };

            Assert.Same(bag, assembler.Prepare(bag, null));
            Assert.Equal("aGFzaA==", request.Data);
            Assert.Same(signedBag, assembler.Assemble(signedBag, bag, null));
            Assert.Equal("c2ln", signedBag.Values.Single().Data);
            Assert.Equal("aGFzaA==", assembler.RecalculateHash("aGFzaA==", "c2ln", "sha-256"));
            Assert.Equal("c2ln", assembler.ParseSignature("c2ln"));
        }

        /// <summary>
        /// Builds a self-signed RSA certificate valid from one day before now to one day after,
        /// with an organizationIdentifier attribute in its name.
        /// </summary>
        private static X509Certificate2 CreateCertificate(RSA rsa)
        {
            var name = new X500DistinguishedNameBuilder();
            name.AddCountryOrRegion("NL");
            // The UTF8String tag is given explicitly so the value is encoded the way the
            // issuer-name assertion in the theory expects.
            name.Add("2.5.4.97", "NTRNL-30205462", System.Formats.Asn1.UniversalTagNumber.UTF8String);
            name.AddOrganizationName("Test Org");
            name.AddCommonName("Assembler Test");
            var request = new CertificateRequest(name.Build(), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        }

        /// <summary>Also resolves references to a namespaced Id attribute such as wsu:Id.</summary>
        private sealed class IdSignedXml : SignedXml
        {
            public IdSignedXml(XmlDocument document) : base(document)
            {
            }

            /// <summary>
            /// When base lookup finds nothing, the XPath matches any element with an attribute
            /// whose local name is Id or ID, whatever its prefix, equal to the reference value.
            /// </summary>
            public override XmlElement GetIdElement(XmlDocument document, string idValue) =>
                base.GetIdElement(document, idValue)
                ?? (XmlElement)document.SelectSingleNode($"//*[@*[local-name()='Id' or local-name()='ID'] = '{idValue}']");
        }
    }
}

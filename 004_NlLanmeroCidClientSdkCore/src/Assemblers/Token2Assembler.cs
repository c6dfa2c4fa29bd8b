/*
 * Builds SAML assertion signatures in two rounds. Hashing digests each request's assertion under
 * exclusive canonicalization and writes its ID and digest into a SignedInfo template. It then
 * inserts the resulting Signature after saml:Issuer, replaces the request data with the SignedInfo
 * hash and keeps the partly signed document as Token2AssemblerState. Assembly matches each signed
 * value to its request by Id and substitutes it into that document. Key info carries the
 * certificate's issuer name, with organization identifiers hex-encoded, and its decimal serial.
 * RecalculateHash redoes the SignedInfo hash from a finished token.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core.Assemblers
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Cryptography.Xml;
    using System.Xml;
    using Algorithms;
    using Extensions;
    using Templates;
    using Types;

    internal class Token2Assembler
        : AssemblerBase
    {
        public Token2Assembler(Dictionary<string, ITokenHashAlgorithm> hashAlgorithms)
        {
            HashAlgorithms = hashAlgorithms;
        }

        /// <summary>
        /// Removes the Signature so the assertion is digested as it was before signing. It then
        /// rebuilds SignedInfo from the assertion's ID and digest with empty key info and returns
        /// the base64 hash of that SignedInfo.
        /// </summary>
        public override string RecalculateHash(string originalData, string signedData, string hashAlgorithmKey)
        {
            var document = Open(signedData, out var namespaceManager);
            var assertionNode = document.SelectSingleNode("//saml:Assertion", namespaceManager);
            assertionNode.RemoveChild(assertionNode.SelectSingleNode("//ds:Signature", namespaceManager));
            var id = assertionNode.Attributes.GetNamedItem("ID").Value;
            var hash = CalculateHash(assertionNode, "saml", hashAlgorithmKey);

            var signedInfo = ConstructSignedInfo(id, hash, hashAlgorithmKey);
            var header = ConstructHeader(signedInfo, string.Empty);
            var signedInfoDocument = Open(header, out namespaceManager);
            var signedInfoNode = signedInfoDocument.DocumentElement.FirstChild;
            return CalculateHash(signedInfoNode, string.Empty, hashAlgorithmKey);
        }

        /// <summary>
        /// Returns the text of the first ds:SignatureValue inside a ds:Signature; a token without
        /// one throws NullReferenceException.
        /// </summary>
        public override string ParseSignature(string signedData)
        {
            var result = Open(signedData, out var namespaceManager).SelectSingleNode("//ds:Signature/ds:SignatureValue", namespaceManager);
            return result.InnerText;
        }

        /// <summary>
        /// Each request is rewritten in place. The bag's profile is saved in
        /// RequestOptions.OriginalProfile and replaced by "hash-1", since the request data are now
        /// hashes.
        /// </summary>
        protected override SignDataRequestBag CalculateHashes(SignDataRequestBag signDataRequestBag, byte[] certificateData)
        {
            foreach (var signDataRequestEntry in signDataRequestBag.Content.Values)
            {
                CalculateHash(signDataRequestEntry, certificateData, signDataRequestBag.HashAlgorithm);
            }

            signDataRequestBag.RequestOptions.OriginalProfile = signDataRequestBag.Profile;
            signDataRequestBag.Profile = "hash-1";
            return signDataRequestBag;
        }

        /// <summary>
        /// Order matters: the assertion is digested before the Signature is inserted, which is the
        /// state RecalculateHash restores by removing it. The certificate is disposed on return,
        /// and only its issuer name and serial reach the key info.
        /// </summary>
        private void CalculateHash(SignDataRequest signDataRequest, byte[] certificateData, string hashAlgorithmKey)
        {
            var state = new Token2AssemblerState();

            using var certificate = new X509Certificate2(certificateData);

            var document = Open(signDataRequest.Data, out var namespaceManager);
            var assertionNode = document.SelectSingleNode("//saml:Assertion", namespaceManager);
            var id = assertionNode.Attributes.GetNamedItem("ID").Value;
            // The "saml" prefix is kept as an inclusive namespace under exclusive
            // canonicalization, so its declaration stays in the digested form.
            var hash = CalculateHash(assertionNode, "saml", hashAlgorithmKey);

            var signedInfo = ConstructSignedInfo(id, hash, hashAlgorithmKey);
            var keyInfoTemplate = ConstructKeyInfo(certificate);
            var header = ConstructHeader(signedInfo, keyInfoTemplate);
            var signedInfoDocument = Open(header, out namespaceManager);
            var signedInfoNode = signedInfoDocument.DocumentElement.FirstChild;
            var signedInfoHash = CalculateHash(signedInfoNode, string.Empty, hashAlgorithmKey);

            HashAlgorithms.TryGetValue(hashAlgorithmKey, out var hashAlgorithm);
            // The header document's first child is imported as the Signature element, because a
            // node from another document cannot be inserted directly.
            var importedSignatureNode = document.ImportNode(signedInfoDocument.FirstChild, true);
            var issuerNode = document.SelectSingleNode("//saml:Issuer", namespaceManager);
            // If no saml:Issuer is found, InsertAfter with a null reference places the Signature
            // first in the assertion.
            assertionNode.InsertAfter(importedSignatureNode, issuerNode);

            state.SemiFinishedSignedToken = document.OuterXml;

            signDataRequest.Data = signedInfoHash;
            signDataRequest.AssemblerState = state;
        }

        /// <summary>
        /// Fills "{0}" with SignedInfo and "{2}" with key info, leaving "{1}" for the signed value
        /// that AssembleEntry inserts.
        /// </summary>
        private static string ConstructHeader(string signedInfo, string keyInfoTemplate)
        {
            return Token2SignatureTemplate.Value
                .Replace("{0}", signedInfo)
                .Replace("{2}", keyInfoTemplate);
        }

        private static string ConstructKeyInfo(X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                return string.Empty;
            }

            var issuerName = string.Empty;
            if (!string.IsNullOrEmpty(certificate?.IssuerName?.Name))
            {
                issuerName = ConvertIssuerName(certificate.IssuerName.Name);
            }

            return Token2KeyInfoTemplate.Value
                .Replace("{0}", issuerName)
                .Replace("{1}", certificate.SerialNumberAsDecimal());
        }

        /// <summary>
        /// Fills in the ID, digest URI, base64 digest and signing URI; throws ArgumentException for
        /// an unknown algorithm key.
        /// </summary>
        private string ConstructSignedInfo(string signedDataId, string signedDataHash, string hashAlgorithmKey)
        {
            ITokenHashAlgorithm hashAlgorithm = null;
            HashAlgorithms.TryGetValue(hashAlgorithmKey, out hashAlgorithm);
            if (hashAlgorithm == null)
            {
                throw new ArgumentException("Incorrect hash algorithm: " + hashAlgorithmKey);
            }

            return Token2SignedInfoTemplate.Value
                .Replace("{0}", signedDataId)
                .Replace("{1}", hashAlgorithm.AlgorithmReference)
                .Replace("{2}", signedDataHash)
                .Replace("{4}", hashAlgorithm.SigningAlgorithmReference);
        }

        /// <summary>
        /// Whitespace is preserved because the digests cover the serialized nodes. The ds, saml and
        /// wss prefixes are registered for XPath.
        /// </summary>
        private XmlDocument Open(string data, out XmlNamespaceManager namespaceManager)
        {
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(data);
            namespaceManager = new XmlNamespaceManager(document.NameTable);
            namespaceManager.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
            namespaceManager.AddNamespace("saml", "urn:oasis:names:tc:SAML:2.0:assertion");
            namespaceManager.AddNamespace("wss", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
            return document;
        }

        /// <summary>
        /// Serializes the node's OuterXml to a stream and applies exclusive canonicalization
        /// without comments, using the given inclusive prefix list. It hashes the canonical bytes
        /// with the keyed algorithm and returns base64.
        /// </summary>
        private string CalculateHash(XmlNode node, string inclusiveNamespacePrefix, string hashAlgorithmKey)
        {
            ITokenHashAlgorithm hashAlgorithm = null;
            HashAlgorithms.TryGetValue(hashAlgorithmKey, out hashAlgorithm);
            if (hashAlgorithm == null)
            {
                throw new ArgumentException("Incorrect hash algorithm: " + hashAlgorithmKey);
            }

            var stream = node.OuterXml.ConvertToStream();

            var canonicalizationTransform = new XmlDsigExcC14NTransform(false, inclusiveNamespacePrefix) { Algorithm = SignedXml.XmlDsigExcC14NTransformUrl };
            canonicalizationTransform.LoadInput(stream);
            var output = (MemoryStream)canonicalizationTransform.GetOutput(typeof(MemoryStream));
            var hash = hashAlgorithm.Hash(output);

            stream.Position = 0;

            return Convert.ToBase64String(hash);
        }
        /// <summary>
        /// Each signed value is paired with the request whose Id equals its SignDataRequestId and
        /// is rewritten in place. An unmatched value gets a null request, and AssembleEntry then
        /// throws.
        /// </summary>
        protected override SignedDataBag AssembleEntries(SignedDataBag signedDataBag, SignDataRequestBag signDataRequestBag, byte[] certificate)
        {
            foreach (var signedData in signedDataBag.Values)
            {
                var signDataRequest = signDataRequestBag.Content.Values.FirstOrDefault(p => p.Id == signedData.SignDataRequestId);
                AssembleEntry(signedData, signDataRequest, certificate);
            }

            return signedDataBag;
        }

        private void AssembleEntry(SignedData signedData, SignDataRequest signDataRequest, byte[] certificate)
        {
            var semiFinishedSignedToken = (signDataRequest.AssemblerState as Token2AssemblerState).SemiFinishedSignedToken;
            var signedInfoNodeValue = signedData.Data;
            // Every "{1}" in the stored document is replaced. For example, a stored "<X>{1}</X>"
            // with value "QUJD" becomes "<X>QUJD</X>".
            var tokenValue = semiFinishedSignedToken.Replace("{1}", signedInfoNodeValue);

            signedData.Data = tokenValue;
        }

        private static string ConvertIssuerName(string issuerName)
        {
            if (issuerName == string.Empty)
            {
                return string.Empty;
            }

            var fieldTuples = ParseField(issuerName);
            var convertedFieldTuples = new List<Tuple<string, string>>();
            foreach (var tuple in fieldTuples)
            {
                var convertedTuple = tuple;
                if (IsOrganizationName(tuple))
                {
                    convertedTuple = ConvertOrganizationName(tuple);
                }

                convertedFieldTuples.Add(convertedTuple);
            }

            var keyvalues = string.Empty;

            foreach (var fieldTuple in convertedFieldTuples)
            {
                if (fieldTuple != null)
                {
                    keyvalues += fieldTuple.Item1.Trim() + "=" + fieldTuple.Item2.Trim() + ", ";
                }
            }

            if (keyvalues.Length > 0)
            {
                keyvalues = keyvalues.Substring(0, keyvalues.Length - 2);
            }

            return keyvalues;
        }

        private static List<Tuple<string, string>> ParseField(string field)
        {
            return field.Split(',').Select(ToKeyValue).ToList();
        }

        /// <summary>
        /// An empty piece gives null, which is later skipped. Otherwise the key is the text before
        /// the first "=" and the value runs to the next "=", so "A=b=c" gives ("A", "b"), and a
        /// piece without "=" throws IndexOutOfRangeException.
        /// </summary>
        private static Tuple<string, string> ToKeyValue(string subfield)
        {
            if (subfield == string.Empty)
            {
                return null;
            }

            var subfieldParts = subfield.Split('=');
            return new Tuple<string, string>(subfieldParts[0], subfieldParts[1]);
        }

        private static bool IsOrganizationName(Tuple<string, string> fieldTuple)
        {
            if (fieldTuple == null)
            {
                return false;
            }

            return fieldTuple.Item1.Contains("2.5.4.97") || fieldTuple.Item1.Contains("organizationIdentifier");
        }

        private static Tuple<string, string> ConvertOrganizationName(Tuple<string, string> organizationTuple)
        {
            var labelName = organizationTuple.Item1.Replace("OID.", string.Empty).Replace("organizationIdentifier", "2.5.4.97");
            var organizationNameBytes = System.Text.Encoding.UTF8.GetBytes(organizationTuple.Item2);
            var convertedName = "#0C" + organizationNameBytes.Length.ToString("X2") + BitConverter.ToString(organizationNameBytes).Replace("-", string.Empty);
            convertedName = convertedName.ToLower();
            return new Tuple<string, string>(labelName, convertedName);
        }
    }
}

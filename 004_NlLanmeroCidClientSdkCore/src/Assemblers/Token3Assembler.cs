/*
 * Builds SAML assertion signatures in two rounds, like Token2Assembler, but embeds the whole
 * certificate instead of an issuer and serial number. When hashing, the base64 certificate goes
 * into a key info fragment, wrapped as subject confirmation data. That fragment is appended under
 * the assertion's Subject/SubjectConfirmation before the assertion is digested, so the digest
 * covers it, and the same key info also fills the signature header. The SignedInfo hash replaces
 * the request data, and the partly signed document is kept as Token3AssemblerState. On assembly
 * each signed value is put into its stored document by request Id.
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
    using Templates;
    using Types;

    internal class Token3Assembler
        : AssemblerBase
    {
        public Token3Assembler(Dictionary<string, ITokenHashAlgorithm> hashAlgorithms)
        {
            HashAlgorithms = hashAlgorithms;
        }

        /// <summary>
        /// Same as Token2Assembler: requests are hashed in place, the original profile is saved and
        /// the profile is set to "hash-1".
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
        /// Entries are matched to requests by Id and their Data is rewritten in place by
        /// AssembleEntry; the incoming bag is returned.
        /// </summary>
        protected override SignedDataBag AssembleEntries(SignedDataBag signedDataBag, SignDataRequestBag signDataRequestBag, byte[] certificate)
        {
            var output = new SignedDataBag(signedDataBag.TransactionId);
            foreach (var signedData in signedDataBag.Values)
            {
                var signDataRequest = signDataRequestBag.Content.Values.FirstOrDefault(p => p.Id == signedData.SignDataRequestId);
                var tmp = AssembleEntry(signedData, signDataRequest, certificate);
                output.Add(tmp);
            }

            return signedDataBag;
        }

        private SignedData AssembleEntry(SignedData signedData, SignDataRequest signDataRequest, byte[] certificate)
        {
            // Requires the Token3AssemblerState set during hashing; each "{1}" in the stored
            // document becomes the signed value.
            var semiFinishedSignedToken = (signDataRequest.AssemblerState as Token3AssemblerState).SemiFinishedSignedToken;
            var tokenValue = semiFinishedSignedToken.Replace("{1}", signedData.Data);

            signedData.Data = tokenValue;

            return signedData;
        }

        private static List<Tuple<string, string>> ParseField(string field)
        {
            return field.Split(',').Select(ToKeyValue).ToList();
        }

        private static Tuple<string, string> ToKeyValue(string subfield)
        {
            // Empty pieces give null. Otherwise the key is the text before the first "=" and the
            // value the text up to the next "=".
            if (subfield == string.Empty)
            {
                return null;
            }

            var subfieldParts = subfield.Split('=');
            return new Tuple<string, string>(subfieldParts[0], subfieldParts[1]);
        }

        /// <summary>
        /// Removes the Signature so the assertion is digested as it was before signing, with the
        /// appended certificate data still present. Key info is left empty in the header, and only
        /// the first child of its root element is hashed and returned as base64.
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

        public override string ParseSignature(string signedData)
        {
            var result = Open(signedData, out var namespaceManager).SelectSingleNode("//ds:Signature/ds:SignatureValue", namespaceManager);
            return result.InnerText;
        }

        /// <summary>
        /// Order matters: key info is first added to the assertion, the assertion is then digested,
        /// and only after that is the Signature inserted after saml:Issuer. RecalculateHash depends
        /// on this order when it removes the Signature and re-digests.
        /// </summary>
        private void CalculateHash(SignDataRequest signDataRequest, byte[] certificateData, string hashAlgorithmKey)
        {
            var state = new Token3AssemblerState();

            using var certificate = new X509Certificate2(certificateData);
            var document = Open(signDataRequest.Data, out var namespaceManager);

            var keyInfo = ConstructKeyInfo(certificate);
            var nameTable = new NameTable();
            var xmlNamespaceManager = new XmlNamespaceManager(nameTable);
            xmlNamespaceManager.AddNamespace("saml", "urn:oasis:names:tc:SAML:2.0:assertion");
            // The parser context supplies the saml prefix binding, so the subject confirmation
            // template can use saml: without declaring it. It also shares one name table with the
            // reader.
            var xmlParserContext = new XmlParserContext(nameTable, xmlNamespaceManager, null, XmlSpace.Default);
            var xmlReaderSettings = new XmlReaderSettings
            {
                NameTable = nameTable
            };
            var xmlReader = XmlReader.Create(new StringReader(ConstructSubjectConfirmationData(keyInfo)), xmlReaderSettings, xmlParserContext);
            var subjectConfirmationDataDocument = new XmlDocument();
            subjectConfirmationDataDocument.Load(xmlReader);

            // Throws InvocationException when the assertion has no Subject/SubjectConfirmation to
            // receive the certificate data.
            var originalHashNode = document.SelectSingleNode("//saml:Assertion/saml:Subject/saml:SubjectConfirmation", namespaceManager);

            if (originalHashNode == null)
            {
                throw new InvocationException("the subjectConfirmation Node is null, the xml data is invalid");
            }

            var node = subjectConfirmationDataDocument.DocumentElement;

            // The fragment belongs to another document and must be imported before AppendChild.
            if (originalHashNode.AppendChild(originalHashNode.OwnerDocument.ImportNode(node, true)) == null)
            {
                throw new InvocationException("the appended Node is failed, the xml data is invalid");
            }

            var assertionNode = document.SelectSingleNode("//saml:Assertion", namespaceManager);
            var id = assertionNode.Attributes.GetNamedItem("ID").Value;
            // The digest is taken with "saml" as the inclusive prefix and now includes the
            // appended certificate data.
            var assertionHash = CalculateHash(assertionNode, "saml", hashAlgorithmKey);

            var signedInfo = ConstructSignedInfo(id, assertionHash, hashAlgorithmKey);
            // The header receives the same key info string that was appended to the assertion.
            var keyInfoTemplate = ConstructHeader(signedInfo, keyInfo);
            var signedInfoDocument = Open(keyInfoTemplate, out namespaceManager);
            var signedInfoNode = signedInfoDocument.DocumentElement.FirstChild;
            var signedInfoHash = CalculateHash(signedInfoNode, string.Empty, hashAlgorithmKey);

            HashAlgorithms.TryGetValue(hashAlgorithmKey, out var hashAlgorithm);
            var importedSignatureNode = document.ImportNode(signedInfoDocument.FirstChild, true);
            var issuerNode = document.SelectSingleNode("//saml:Issuer", namespaceManager);
            // Inserted right after saml:Issuer, or first in the assertion when no Issuer is found.
            assertionNode.InsertAfter(importedSignatureNode, issuerNode);

            state.SemiFinishedSignedToken = document.OuterXml;

            signDataRequest.Data = signedInfoHash;
            signDataRequest.AssemblerState = state;
        }

        /// <summary>
        /// Fills "{0}" with SignedInfo and "{2}" with key info, leaving "{1}" for the signed value.
        /// </summary>
        private static string ConstructHeader(string signedInfo, string keyInfoTemplate)
        {
            return Token3SignatureTemplate.Value
            .Replace("{0}", signedInfo)
                .Replace("{2}", keyInfoTemplate);
        }

        /// <summary>
        /// Puts the base64 of the certificate's raw DER bytes into "{0}" of the key info template.
        /// </summary>
        private static string ConstructKeyInfo(X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                return string.Empty;
            }

            return Token3KeyInfoTemplate.Value
                .Replace("{0}", Convert.ToBase64String(certificate.RawData));
        }

        private string ConstructSubjectConfirmationData(string keyInfo)
        {
            return Token3SubjectConfirmationDataTemplate.Value.Replace("{0}", keyInfo);
        }
        /// <summary>
        /// Same placeholder filling as in Token2Assembler; throws ArgumentException for an unknown
        /// algorithm key.
        /// </summary>
        private string ConstructSignedInfo(string signedDataId, string signedDataHash, string hashAlgorithmKey)
        {
            ITokenHashAlgorithm hashAlgorithm = null;
            HashAlgorithms.TryGetValue(hashAlgorithmKey, out hashAlgorithm);
            if (hashAlgorithm == null)
            {
                throw new ArgumentException("Incorrect hash algorithm: " + hashAlgorithmKey);
            }

            return Token3SignedInfoTemplate.Value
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
        /// Applies exclusive canonicalization without comments over the node's OuterXml, hashes the
        /// result with the keyed algorithm and returns it as base64.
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
    }
}

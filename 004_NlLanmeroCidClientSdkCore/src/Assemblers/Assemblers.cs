using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Nl.Lanmero.Cid.Client.Sdk.Core.Algorithms;
using Nl.Lanmero.Cid.Client.Sdk.Core.Extensions;
using Nl.Lanmero.Cid.Client.Sdk.Core.Templates;
namespace Nl.Lanmero.Cid.Client.Sdk.Core.Assemblers
{
    using Nl.Lanmero.Cid.Client.Sdk.Core.Types;

    /// <summary>
    /// Provides the same functionality as the hash 1 assembler, generic, but with the X.509 signed info element added
    /// </summary>
    internal abstract class AssemblerBase : IAssembler
    {
        /// <summary>
        /// Hash algorithms available to the assembler, keyed by their name
        /// </summary>
        public Dictionary<string, ITokenHashAlgorithm> HashAlgorithms { get; protected set; }

        /// <summary>
        /// Runs before signing: turns each request in the bag into the value that is sent off to be
        /// signed.
        /// </summary>
        protected abstract SignDataRequestBag CalculateHashes(
            SignDataRequestBag signDataRequestBag, byte[] certificateData);

        /// <summary>
        /// Runs after signing: puts each returned signature back into its final document.
        /// </summary>
        protected abstract SignedDataBag AssembleEntries(SignedDataBag signedDataBag,
            SignDataRequestBag signDataRequestBag, byte[] certificate);

        /// <summary>
        /// Hash 1Assembler default implementation for this abstract class
        /// </summary>
        /// <param name="bag"></param>
        /// <param name="certificate"></param>
        /// <returns></returns>
        public SignDataRequestBag Prepare(SignDataRequestBag bag, byte[] certificate)
        {
            // Prepare and Assemble are fixed entry points that only delegate, so subclasses change
            // behaviour through the abstract hooks.
            return CalculateHashes(bag, certificate);
        }

        /// <summary>
        /// Assemble the final object, which means the hash has been calculated and the signed data need to be
        /// set inside the token. No manipulations are necessary
        /// </summary>
        /// <param name="bag"></param>
        /// <param name="signDataRequestBagrequesBag"></param>
        /// <param name="certificate"></param>
        /// <returns></returns>
        public SignedDataBag Assemble(SignedDataBag bag, SignDataRequestBag signDataRequestBagrequesBag,
            byte[] certificate)
        {
            return AssembleEntries(bag, signDataRequestBagrequesBag, certificate);
        }

        /// <summary>
        /// Recalculate the hash which was transmitted
        /// </summary>
        /// <param name="originalData"></param>
        /// <param name="signedData"></param>
        /// <param name="hashAlgorithm"></param>
        /// <returns></returns>
        public abstract string RecalculateHash(string originalData, string signedData, string hashAlgorithm);
        public abstract string ParseSignature(string signedData);
    }

    /// <summary>
    /// This class does not assemble information which is already present. It simply uses StandardBag to construct the
    /// result.
    ///
    /// It's only task is to provide the same suite of functionality as with only StandardBag 0.6
    ///
    /// Recalculate the digest from the signed data.
    /// </summary>
    internal class Hash1Assembler : AssemblerBase
    {
        /// <summary>
        /// Hash-1 sends the data unchanged, so there is nothing to precompute and the bag passes
        /// through as it came.
        /// </summary>
        protected override SignDataRequestBag CalculateHashes(SignDataRequestBag signDataRequestBag,
            byte[] certificateData)
        {
            // Does nothing besides returning the original object
            return signDataRequestBag;
        }

        protected override SignedDataBag AssembleEntries(SignedDataBag signedDataBag,
            SignDataRequestBag signDataRequestBag, byte[] certificate)
        {
            // Simply return the SignedDataBag,
            return signedDataBag;
        }

        /// <summary>
        /// Without preprocessing, the value that was signed is the original data, so that data is
        /// returned as the hash.
        /// </summary>
        public override string RecalculateHash(string originalData, string signedData, string hashAlgorithmKey)
        {
            // This version simply returns the orignal data
            return originalData;
        }

        public override string ParseSignature(string signedData)
        {
            // This version simply returns the orignal data
            return signedData;
        }
    }

    // ReSharper disable once InconsistentNaming
    // ReSharper disable once IdentifierTypo
    /// <summary>
    /// This class prepares elements described in Token-1 and makes it possible to handle signed_data elements. That is
    /// mean the element within "header" is calculated and compiled, the digest of which is to be sent over the network.
    ///
    /// The service then adds the signed digest inside the templates, giving a valid Token-1 signature. This information
    /// can be verified by verifying the signature and the certificate in the element "KeyInfo" for its chain.
    /// </summary>
    // ReSharper disable once InconsistentNaming
    // ReSharper disable once IdentifierTypo
    // ReSharper disable once UnusedMember.Global
    internal class Token1Assembler : AssemblerBase
    {
        public Token1Assembler(Dictionary<string, ITokenHashAlgorithm> hashAlgorithms)
        {
            HashAlgorithms = hashAlgorithms;
        }

        /// <summary>
        /// Rebuilds the SignedInfo digest from a finished token so it can be compared with what was
        /// signed; the steps must match CalculateHash(SignDataRequest) exactly.
        /// </summary>
        public override string RecalculateHash(string originalData, string signedData, string hashAlgorithmKey)
        {
            // Given the signed data, insert it into
            var document = Open(signedData, out var xmlNamespaceManager);
            // Throws a NullReferenceException if the token has no signedData header element or it
            // has no wsu:Id attribute.
            var node = document.SelectSingleNode("//soap:Header/ao:authenticationTokens/ao:signedData", xmlNamespaceManager);
            var nodeId = node.Attributes.GetNamedItem("wsu:Id").Value;
            // "wsu" is kept as an inclusive namespace prefix in the exclusive canonicalization,
            // which the preparing side does too.
            var dataDigest = CalculateHash(node, "wsu",hashAlgorithmKey);

            // KeyInfo is left empty here because it sits outside SignedInfo, so it does not change
            // the digest.
            var elementHeader = ConstructHeader(ConstructSignedInfo(nodeId, dataDigest, hashAlgorithmKey),
                string.Empty);

            // Get the signed info node
            var header = Open(elementHeader, out xmlNamespaceManager);
            var signedInfo =
                header.SelectSingleNode("/wss:Security/dsig:Signature/dsig:SignedInfo", xmlNamespaceManager);
            // SignedInfo is canonicalized with no inclusive prefixes, the same as when the digest
            // was sent for signing.
            var digest = CalculateHash(signedInfo, string.Empty, hashAlgorithmKey);
            return digest;
        }

        public override string ParseSignature(string signedData)
        {
            // Open the signed data
            var document = Open(signedData, out var xmlNamespaceManager);
            var signatureNode =
                document.SelectSingleNode("//soap:Header/wss:Security/dsig:Signature/dsig:SignatureValue",
                    xmlNamespaceManager);

            // Returns the base64 text of SignatureValue; throws if the token has no such element.
            return signatureNode.InnerText;
        }

        protected override SignDataRequestBag CalculateHashes(SignDataRequestBag signDataRequestBag,
            byte[] certificateData)
        {
            // For each of the datarequests, prepare the optimized calculation
            foreach (var request in signDataRequestBag.Content.Values)
            {
                // Each request is rewritten in place: its Data becomes the SignedInfo digest, and
                // the full token is kept in its assembler state.
                CalculateHash(request, certificateData, signDataRequestBag.HashAlgorithm);
            }

            // The caller's profile is saved before it is overwritten, because only a digest is
            // sent on and the signing side needs the "hash-1" profile.
            signDataRequestBag.RequestOptions.OriginalProfile = signDataRequestBag.Profile;
            signDataRequestBag.Profile = "hash-1";

            return signDataRequestBag;
        }

        private void CalculateHash(SignDataRequest signDataRequest, byte[] certificateData, string hashAlgorithmKey)
        {
            var state = new Token1AssemblerState();

            var certificate = new X509Certificate2(certificateData);

            // Generate an optimized version for T1 signed data
            XmlNamespaceManager namespaceManager = null;
            var document = Open(signDataRequest.Data, out namespaceManager);
            // The signed element must be soap:Header/ao:authenticationTokens/ao:signedData with a
            // wsu:Id; the Reference in SignedInfo points to that id.
            var node = document.SelectSingleNode("//soap:Header/ao:authenticationTokens/ao:signedData", namespaceManager);
            var nodeId = node.Attributes.GetNamedItem("wsu:Id").Value;
            var dataDigest = CalculateHash(node, "wsu",hashAlgorithmKey);

            // Construct the message:
            var signedInfo = ConstructSignedInfo(nodeId, dataDigest, hashAlgorithmKey);
            var keyInfo = ConstructKeyInfo(certificate);
            var elementHeader = ConstructHeader(signedInfo, keyInfo);
            var header = Open(elementHeader, out namespaceManager);

            var signedInfoNode =
                header.SelectSingleNode("/wss:Security/dsig:Signature/dsig:SignedInfo", namespaceManager);
            // Only this SignedInfo digest is signed remotely; the signedData digest inside it
            // binds the token content.
            var digest = CalculateHash(signedInfoNode, string.Empty, hashAlgorithmKey);

            // Get the hash algorithm without recreating that part of the code
            HashAlgorithms.TryGetValue(hashAlgorithmKey, out var hashAlgorithm);
            //
            // We have the node and can sign it
            //
            var existingNode = document.ImportNode(header.FirstChild, true);
            // The Security header is appended to the document's first child, so the token must be
            // a single root element with the SOAP header as that first child.
            document.FirstChild.AppendChild(existingNode);

            // The token is stored with the {1} placeholder still in it; AssembleEntry later puts
            // the returned signature value there.
            state.SemiFinishedSignedToken = document.OuterXml;

            // From here on Data is no longer XML but a base64 digest, so this request must not be
            // prepared a second time.
            signDataRequest.Data = digest;
            signDataRequest.AssemblerState = state;
        }

        private static string ConstructHeader(string signedInfo, string keyInfoTemplate)
        {
            // Only placeholders {0} and {2} are filled in here; {1} stays in place for the
            // signature value.
            return Token1HeaderTemplate.Value.Replace("{0}", signedInfo).Replace("{2}", keyInfoTemplate);
        }

        private static string ConstructKeyInfo(X509Certificate2 certificate)
        {
            // Only if the certificate is valid
            if (null == certificate)
                return string.Empty;

            var issuerNameDecorated = string.Empty;

            // Is this the root certificate itself?
            if (!string.IsNullOrEmpty(certificate?.IssuerName?.Name))
                issuerNameDecorated = ConvertIssuerName(certificate.IssuerName.Name);

            // The serial number is written as a decimal, as the X509SerialNumber element in XML
            // signatures expects.
            return Token1KeyInfoTemplate.Value.Replace("{0}", issuerNameDecorated)
                .Replace("{1}", certificate.SerialNumberAsDecimal());
        }

        private string ConstructSignedInfo(string signedDataId, string signedDataHash, string hashAlgorithmKey)
        {
            // Resolve the tokenhashalgorithm from the name
            ITokenHashAlgorithm hashAlgorithm = null;
            HashAlgorithms.TryGetValue(hashAlgorithmKey, out hashAlgorithm);

            // An unknown algorithm key fails here, before any template text is built.
            if (null == hashAlgorithm)
                throw new ArgumentException("Incorrect hash algorithm: " + hashAlgorithmKey);

            // Restore from the resources and parse bits
            return Token1SignedInfoTemplate.Value.Replace("{0}", signedDataId)
                .Replace("{1}", hashAlgorithm.AlgorithmReference)
                .Replace("{2}", signedDataHash)
                .Replace("{4}", hashAlgorithm.SigningAlgorithmReference);
        }

        private XmlDocument Open(string data, out XmlNamespaceManager xmlNamespaceManager)
        {
            // Get the node
            var document = new XmlDocument {PreserveWhitespace = true};
            // PreserveWhitespace keeps the text exactly as given; dropping whitespace would change
            // the canonical bytes and so the digests.
            document.LoadXml(data);

            // Add in the namespace manager
            xmlNamespaceManager = new XmlNamespaceManager(document.NameTable);
            xmlNamespaceManager.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");
            xmlNamespaceManager.AddNamespace("wss",
                "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
            xmlNamespaceManager.AddNamespace("wsu",
                "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");
            xmlNamespaceManager.AddNamespace("dsig", "http://www.w3.org/2000/09/xmldsig#");
            xmlNamespaceManager.AddNamespace("ao", "http://www.aortarelease.nl/805/");

            return document;
        }

        private string CalculateHash(XmlNode node, string inclusiveNamespacePrefix, string hashAlgorithmKey)
        {
            // Resolve the tokenhashalgorithm from the name
            ITokenHashAlgorithm hashAlgorithm = null;
            HashAlgorithms.TryGetValue(hashAlgorithmKey, out hashAlgorithm);

            if (null == hashAlgorithm)
                throw new ArgumentException("Incorrect hash algorithm: " + hashAlgorithmKey);

            Stream _s;
            MemoryStream memoryStream;

            // The node is hashed from its OuterXml text, so it is canonicalized on its own, apart
            // from its surrounding document.
            _s = node.OuterXml.ConvertToStream();

            // Exclusive C14N without comments; the prefix list keeps the named namespaces that
            // would otherwise be dropped as unused.
            Transform transform = new XmlDsigExcC14NTransform(
                        false, inclusiveNamespacePrefix)
                    { Algorithm = SignedXml.XmlDsigExcC14NTransformUrl};
            
            // Load data, and ask for a memory return
            transform.LoadInput(_s);

            memoryStream = (MemoryStream)transform.GetOutput(typeof(MemoryStream));

            var digest = hashAlgorithm.Hash(memoryStream);
            _s.Position = 0;

            return Convert.ToBase64String(digest);
        }

        /// <summary>
        /// Assemnbles all elements contained in the signed data bag into the signed data parts which
        /// are targeted for the client. For T1 this means collecting the base64 string and inject this inside the 
        /// inspection
        /// </summary>
        /// <param name="signedDataBag"></param>
        /// <param name="signDataRequestBag"></param>
        /// <param name="certificate"></param>
        /// <returns></returns>
        protected override SignedDataBag AssembleEntries(SignedDataBag signedDataBag,
            SignDataRequestBag signDataRequestBag, byte[] certificate)
        {
            // Enumerator for iteration through the collections
            foreach (var signedData in signedDataBag.Values)
            {
                // A returned item with no matching request gives null, and AssembleEntry then
                // throws.
                var request =
                    signDataRequestBag.Content.Values.FirstOrDefault(p => p.Id == signedData.SignDataRequestId);
                AssembleEntry(signedData, request, certificate);
            }

            return signedDataBag;
        }

        /// <summary>
        /// The request must have passed CalculateHash first; otherwise the state is not a
        /// Token1AssemblerState and a NullReferenceException follows.
        /// </summary>
        private void AssembleEntry(SignedData signedData, SignDataRequest signDataRequest, byte[] certificate)
        {
            // Each signed document bits consists of a semi finished variant containing place holders. 
            var tokenString = (signDataRequest.AssemblerState as Token1AssemblerState).SemiFinishedSignedToken;

            // The signed data and the security token. Should be the same anyway though here
            var data = signedData.Data;

            // Insert the data element
            var finishedSignedDocument = tokenString.Replace("{1}", data);
            signedData.Data = finishedSignedDocument;
        }

        /// <summary>
        /// IssuerName format. Organization Identifier has to be UTF8 hexadecimal
        /// OID.2.5.4.97=NTRNL-30205462 --> Works
        /// IssuerName  = CN=Staat der Nederlanden Organisatie Persoon CA - G3, OID.2.5.4.97=NTRNL-30205462, O=Ministerie van Defensie, C=NL
        /// </summary>
        /// <param name="issuerName"></param>
        /// <returns></returns>
        private static string ConvertIssuerName(string issuerName)
        {
            if (issuerName == string.Empty)
                return string.Empty;

            // The name is split on every comma, so a value that itself contains a comma is cut in
            // two.
            var issuerElements = ParseField(issuerName);
            var issuerElementsDecorated = new List<Tuple<string, string>>();

            foreach (var tuple in issuerElements)
            {
                var transformed = tuple;
                if (IsOrganizationName(tuple))
                    transformed = ConvertOrganizationName(tuple);

                issuerElementsDecorated.Add(transformed);
            }

            // Combine all elements into a proper string value
            var issuerNameConstructed = string.Empty;
            foreach (var tuple in issuerElementsDecorated)
            {
                // Null tuples come from empty pieces of the name and are skipped.
                if (tuple != null)
                    issuerNameConstructed += tuple.Item1.Trim() + "=" + tuple.Item2.Trim() + ", ";
            }

            // Remove last two elements
            if (issuerNameConstructed.Length > 0)
                issuerNameConstructed = issuerNameConstructed.Substring(0, issuerNameConstructed.Length - 2);

            return issuerNameConstructed;
        }

        /// <summary>
        /// Parses the issuer name element in the certificate into key=value pairs
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        private static List<Tuple<string, string>> ParseField(string field)
        {
            return field.Split(',').Select(ToKeyValue).ToList();
        }

        /// <summary>
        /// Given a string element "a=b", separate the two values into a tuple. 
        /// </summary>
        /// <param name="subfield"></param>
        /// <returns></returns>
        private static Tuple<string, string> ToKeyValue(string subfield)
        {
            if (subfield == string.Empty)
                return null;

            var elements = subfield.Split('=');
            // A piece without '=' throws IndexOutOfRangeException, and any text after a second '='
            // is lost.
            return new Tuple<string, string>(elements[0], elements[1]);
        }

        /// <summary>
        /// Determines if the subfield given contains the id "2.5.4.97", the organization name object ID
        /// </summary>
        /// <param name="fieldTuple"></param>
        /// <returns></returns>
        private static bool IsOrganizationName(Tuple<string, string> fieldTuple)
        {
            if (null == fieldTuple)
                return false;

            return fieldTuple.Item1.Contains("2.5.4.97") || fieldTuple.Item1.Contains("organizationIdentifier");
        }

        /// <summary>
        /// Converts the 2.5.4.97 object ID into the format that is suitable to T1 processing.
        /// 
        ///  #0C XXXX XXXX text-to-convert
        ///  #0C = UTF-8 encoding
        ///  XXXX = Number of HEX bytes
        ///  XXXX = text to be converted.
        ///  
        ///  HEX = 3048 % 16 = 0, remainder is X = 3
        ///  3048 / 16 can be the rest of the number, etc. This number is 48/16 = 3, 3048/16 =190. 190 / 16 = 11, and then P.
        ///  
        ///  Maxsize of this --> FFFF.
        /// </summary>
        /// <returns></returns>
        /// <param name="organizationTuple"></param>
        private static Tuple<string, string> ConvertOrganizationName(Tuple<string, string> organizationTuple)
        {
            // Remove the OID, the prefix
            var name = organizationTuple.Item1.Replace("OID.", string.Empty).Replace("organizationIdentifier", "2.5.4.97");

            // Convert into an UTF8 byte array
            var data = Encoding.UTF8.GetBytes(organizationTuple.Item2);

            // Combine into a very nice string value. 
            var value = "#0C" + data.Length.ToString("X2") + BitConverter.ToString(data).Replace("-", string.Empty);
            // The length byte is written as at least two hex digits, so a value of 300 bytes gives
            // "12C" and the result is no longer a well-formed encoding; for example "AB" gives
            // "#0c024142".
            value = value.ToLower();
            // Upper
            return new Tuple<string, string>(name, value);
        }
    }

    /// <summary>
    /// Carries the half-finished token from Prepare to Assemble for a single request.
    /// </summary>
    internal class Token1AssemblerState : IAssemblerState
    {
        internal string SemiFinishedSignedToken { get; set; }
    }
}

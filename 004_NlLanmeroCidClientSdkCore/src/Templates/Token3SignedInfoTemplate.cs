/*
 * Positional format string for the token-3 SignedInfo: {0} is the referenced ID (written after
 * "#"), {1} the digest method URI, {2} the digest value and {4} the signature method URI.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core.Templates
{
    /// <summary>
    /// SignedInfo of a token-3 signature: the same shape as token-2.
    /// </summary>
    internal static class Token3SignedInfoTemplate
    {
        /// <summary>
        /// The enveloped-signature transform drops the Signature element from the digest. Exclusive
        /// C14N with PrefixList "saml" keeps that prefix's declaration in the canonical form.
        /// </summary>
        public const string Value = @"<ds:SignedInfo><ds:CanonicalizationMethod Algorithm=""http://www.w3.org/2001/10/xml-exc-c14n#""/><ds:SignatureMethod Algorithm=""{4}""/><ds:Reference URI=""#{0}""><ds:Transforms><ds:Transform Algorithm=""http://www.w3.org/2000/09/xmldsig#enveloped-signature""/><ds:Transform Algorithm=""http://www.w3.org/2001/10/xml-exc-c14n#""><ec:InclusiveNamespaces xmlns:ec=""http://www.w3.org/2001/10/xml-exc-c14n#"" PrefixList=""saml""/></ds:Transform></ds:Transforms><ds:DigestMethod Algorithm=""{1}""/><ds:DigestValue>{2}</ds:DigestValue></ds:Reference></ds:SignedInfo>";
    }
}

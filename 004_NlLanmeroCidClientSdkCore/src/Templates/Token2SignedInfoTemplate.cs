namespace Nl.Lanmero.Cid.Client.Sdk.Core.Templates
{
    /// <summary>
    /// SignedInfo of a token-2 signature: Reference to the assertion ID, enveloped-signature then exclusive C14N keeping "saml". ds is declared on the Signature root.
    /// </summary>
    internal static class Token2SignedInfoTemplate
    {
        public const string Value = @"<ds:SignedInfo><ds:CanonicalizationMethod Algorithm=""http://www.w3.org/2001/10/xml-exc-c14n#""/><ds:SignatureMethod Algorithm=""{4}""/><ds:Reference URI=""#{0}""><ds:Transforms><ds:Transform Algorithm=""http://www.w3.org/2000/09/xmldsig#enveloped-signature""/><ds:Transform Algorithm=""http://www.w3.org/2001/10/xml-exc-c14n#""><ec:InclusiveNamespaces xmlns:ec=""http://www.w3.org/2001/10/xml-exc-c14n#"" PrefixList=""saml""/></ds:Transform></ds:Transforms><ds:DigestMethod Algorithm=""{1}""/><ds:DigestValue>{2}</ds:DigestValue></ds:Reference></ds:SignedInfo>";
    }
}

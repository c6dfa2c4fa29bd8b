namespace Nl.Lanmero.Cid.Client.Sdk.Core.Templates
{
    /// <summary>
    /// SignedInfo of a token-1 signature: Reference to the wsu:Id of ao:signedData, exclusive C14N keeping "wsu". Uses only the ds prefix (declared on the header root) and ec (declared in place).
    /// </summary>
    internal static class Token1SignedInfoTemplate
    {
        public const string Value = @"<ds:SignedInfo><ds:CanonicalizationMethod Algorithm=""http://www.w3.org/2001/10/xml-exc-c14n#""/><ds:SignatureMethod Algorithm=""{4}""/><ds:Reference URI=""#{0}""><ds:Transforms><ds:Transform Algorithm=""http://www.w3.org/2001/10/xml-exc-c14n#""><ec:InclusiveNamespaces xmlns:ec=""http://www.w3.org/2001/10/xml-exc-c14n#"" PrefixList=""wsu""/></ds:Transform></ds:Transforms><ds:DigestMethod Algorithm=""{1}""/><ds:DigestValue>{2}</ds:DigestValue></ds:Reference></ds:SignedInfo>";
    }
}

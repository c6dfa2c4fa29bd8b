namespace Nl.Lanmero.Cid.Client.Sdk.Core.Templates
{
    /// <summary>
    /// WS-Security header appended to soap:Header. {0} SignedInfo, {1} SignatureValue (left for Assemble), {2} KeyInfo. Nothing may precede the root, its FirstChild is imported.
    /// </summary>
    internal static class Token1HeaderTemplate
    {
        public const string Value = @"<wsse:Security xmlns:wsse=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd"" xmlns:ds=""http://www.w3.org/2000/09/xmldsig#""><ds:Signature>{0}<ds:SignatureValue>{1}</ds:SignatureValue>{2}</ds:Signature></wsse:Security>";
    }
}

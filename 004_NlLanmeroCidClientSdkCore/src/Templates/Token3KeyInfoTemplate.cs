namespace Nl.Lanmero.Cid.Client.Sdk.Core.Templates
{
    /// <summary>
    /// KeyInfo of a token-3 signature: {0} base64 DER certificate. Declares xmlns:ds itself because it is also parsed on its own inside SubjectConfirmationData.
    /// </summary>
    internal static class Token3KeyInfoTemplate
    {
        public const string Value = @"<ds:KeyInfo xmlns:ds=""http://www.w3.org/2000/09/xmldsig#""><ds:X509Data><ds:X509Certificate>{0}</ds:X509Certificate></ds:X509Data></ds:KeyInfo>";
    }
}

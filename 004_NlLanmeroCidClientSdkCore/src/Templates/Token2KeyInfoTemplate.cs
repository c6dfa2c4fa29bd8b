namespace Nl.Lanmero.Cid.Client.Sdk.Core.Templates
{
    /// <summary>
    /// KeyInfo of a token-2 signature: {0} issuer DN, {1} decimal serial number.
    /// </summary>
    internal static class Token2KeyInfoTemplate
    {
        public const string Value = @"<ds:KeyInfo><ds:X509Data><ds:X509IssuerSerial><ds:X509IssuerName>{0}</ds:X509IssuerName><ds:X509SerialNumber>{1}</ds:X509SerialNumber></ds:X509IssuerSerial></ds:X509Data></ds:KeyInfo>";
    }
}

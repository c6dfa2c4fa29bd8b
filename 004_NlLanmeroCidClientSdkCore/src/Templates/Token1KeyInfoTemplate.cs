namespace Nl.Lanmero.Cid.Client.Sdk.Core.Templates
{
    /// <summary>
    /// KeyInfo of a token-1 signature: {0} issuer DN, {1} decimal serial number. Prefixes come from the header root.
    /// </summary>
    internal static class Token1KeyInfoTemplate
    {
        public const string Value = @"<ds:KeyInfo><wsse:SecurityTokenReference><ds:X509Data><ds:X509IssuerSerial><ds:X509IssuerName>{0}</ds:X509IssuerName><ds:X509SerialNumber>{1}</ds:X509SerialNumber></ds:X509IssuerSerial></ds:X509Data></wsse:SecurityTokenReference></ds:KeyInfo>";
    }
}

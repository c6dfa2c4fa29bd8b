namespace Nl.Lanmero.Cid.Client.Sdk.Core.Templates
{
    /// <summary>
    /// Signature inserted after saml:Issuer. SignedInfo ({0}) must be the very first child: no whitespace before it.
    /// </summary>
    internal static class Token3SignatureTemplate
    {
        public const string Value = @"<ds:Signature xmlns:ds=""http://www.w3.org/2000/09/xmldsig#"">{0}<ds:SignatureValue>{1}</ds:SignatureValue>{2}</ds:Signature>";
    }
}

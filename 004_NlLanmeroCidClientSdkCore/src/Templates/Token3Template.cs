/*
 * Assertion text with named placeholders in braces. saml:SubjectConfirmation and saml:Conditions
 * are left empty, and the holder-of-key confirmation data comes from a separate template.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core.Templates
{
    /// <summary>
    /// Scan token, a SAML 2.0 assertion that is signed as token-3. The ID gets a leading "_" because a Guid may start with a digit.
    /// </summary>
    internal static class Token3Template
    {
        /// <summary>
        /// {OrganizationId} occurs twice, as Issuer and as an attribute, so both get the same text.
        /// {token_type} names the attribute whose xs:base64Binary value is {token_type_content}.
        /// The xsi and xs declarations on the root serve those xsi:type values.
        /// </summary>
        public const string Value = @"<saml:Assertion xmlns:saml=""urn:oasis:names:tc:SAML:2.0:assertion"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xs=""http://www.w3.org/2001/XMLSchema"" ID=""_{ID}"" Version=""2.0"" IssueInstant=""{IssueInstant}""><saml:Issuer>{OrganizationId}</saml:Issuer><saml:Subject><saml:NameID>{NameID}</saml:NameID><saml:SubjectConfirmation Method=""urn:oasis:names:tc:SAML:2.0:cm:holder-of-key""></saml:SubjectConfirmation></saml:Subject><saml:Conditions NotBefore=""{NotBefore}"" NotOnOrAfter=""{NotOnOrAfter}""></saml:Conditions><saml:AuthnStatement AuthnInstant=""{AuthnInstant}""><saml:AuthnContext><saml:AuthnContextClassRef>urn:oasis:names:tc:SAML:2.0:ac:classes:X509</saml:AuthnContextClassRef></saml:AuthnContext></saml:AuthnStatement><saml:AttributeStatement><saml:Attribute Name=""{token_type}""><saml:AttributeValue xsi:type=""xs:base64Binary"">{token_type_content}</saml:AttributeValue></saml:Attribute><saml:Attribute Name=""OrganizationId""><saml:AttributeValue xsi:type=""xs:string"">{OrganizationId}</saml:AttributeValue></saml:Attribute></saml:AttributeStatement></saml:Assertion>";
    }
}

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Templates
{
    /// <summary>
    /// Holder-of-key confirmation data appended to saml:SubjectConfirmation; {0} is the token-3 KeyInfo. The saml prefix is bound by the parser context.
    /// </summary>
    internal static class Token3SubjectConfirmationDataTemplate
    {
        public const string Value = @"<saml:SubjectConfirmationData xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xsi:type=""saml:KeyInfoConfirmationDataType"">{0}</saml:SubjectConfirmationData>";
    }
}

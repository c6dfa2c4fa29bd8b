/*
 * Settings for checking the server certificate's revocation status.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Options
{
    public class ServerCertificateValidationOptions
    {
        public ServerCertificateValidationOptions()
        {
            // Revocation is checked online by default, and RevocationValidationDataPath stays null
            // unless it is set.
            RevocationValidationType = RevocationValidationType.Online;
        }

        internal ServerCertificateValidationOptions(RevocationValidationType revocationValidationType)
        {
            RevocationValidationType = revocationValidationType;
        }

        public RevocationValidationType RevocationValidationType { get; set; }

        public string RevocationValidationDataPath { get; set; }
    }
}

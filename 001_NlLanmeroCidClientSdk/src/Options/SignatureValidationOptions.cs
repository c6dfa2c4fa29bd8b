/*
 * Settings for validating signatures: a revocation mode, an optional data path and two internal
 * switches.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Options
{
    public class SignatureValidationOptions
    {
        public SignatureValidationOptions()
        {
            // Both constructors turn on certificate and signature validation; they differ only in
            // the revocation mode, and Online is the public default.
            RevocationValidationType = RevocationValidationType.Online;
            ValidateCertificates = true;
            ValidateSignatures = true;
        }

        internal SignatureValidationOptions(RevocationValidationType revocationValidationType)
        {
            RevocationValidationType = revocationValidationType;
            ValidateCertificates = true;
            ValidateSignatures = true;
        }

        public RevocationValidationType RevocationValidationType { get; set; }

        public string RevocationValidationDataPath { get; set; }

        /// <summary>
        /// These flags are internal, so code outside the SDK cannot switch the checks off.
        /// </summary>
        internal bool ValidateSignatures { get; set; }

        internal bool ValidateCertificates { get; set; }
    }
}

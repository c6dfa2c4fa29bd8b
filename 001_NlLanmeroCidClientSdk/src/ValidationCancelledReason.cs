namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// Reasons that a validation can be cancelled
    /// </summary>
    public enum ValidationCancelledReason
    {
        /// <summary>
        /// The validation request data in the message is not correctly provided or are otherwise unusable
        /// </summary>
        IncorrectData = 1,

        /// <summary>
        /// The profile indicated in the validation request is not supported or recognised
        /// </summary>
        IncorrectProfile = 2,

        /// <summary>
        /// The algorithm provided is not supported on the secure element
        /// </summary>
        IncorrectAlgorithm = 3,

        /// <summary>
        /// The certificate has expired or the certificate identified in the validation request is not known.
        /// </summary>
        InvalidCertificate = 4,

        /// <summary>
        /// The signature over the validation request is deemed invalid
        /// </summary>
        IncorrectSignature = 5,

        /// <summary>
        /// The secure authenticator could not be determined at all
        /// or the secure authenticator could not be determined on the side of the sign in client.
        /// </summary>
        Unsupported = 6,

        /// <summary>
        /// An error occurred while carrying out such request.
        /// </summary>
        Error = 7
    }
}

namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// Reasons that a session opening can be cancelled
    /// </summary>
    public enum SessionOpenCancelledReason
    {
        /// <summary>
        /// Opening the session timed out
        /// </summary>
        TimedOut = 2,
        
        /// <summary>
        /// The signer has cancelled opening the session
        /// </summary>
        SignerCancelled = 3,

        /// <summary>
        /// Opening the session is not supported
        /// </summary>
        Unsupported = 4,

        /// <summary>
        /// Only two tries remain before the secure element is blocked
        /// </summary>
        TwoTriesRemaining = 6,

        /// <summary>
        /// Only one try remains before the secure element is blocked
        /// </summary>
        OneTryRemaining = 7,

        /// <summary>
        /// The authentication code is blocked
        /// </summary>
        AuthenticationLocked = 8,

        /// <summary>
        /// The secure element is unavailable
        /// </summary>
        SecureElementUnavailable = 9,

        /// <summary>
        /// The signer's app has disconnected
        /// </summary>
        Disconnected = 10,

        /// <summary>
        /// An unexpected error has occurred
        /// </summary>
        Error = 11,

        /// <summary>
        /// The certificate is not authorized for the requested key usage
        /// </summary>
        Unauthorized = 12
    }
}

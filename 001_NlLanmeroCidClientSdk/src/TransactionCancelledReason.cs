namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// Reasons that a transaction can be cancelled
    /// </summary>
    public enum TransactionCancelledReason
    {
        /// <summary>
        /// The transaction timed out.
        /// </summary>
        TimedOut = 1,
        
        /// <summary>
        /// The signer has cancelled the transaction before completion.
        /// </summary>
        SignerCancelled = 2,
        
        /// <summary>
        /// The session is not open
        /// </summary>
        SessionNotOpen = 3,
        
        /// <summary>
        /// The data in the signature request message is not correctly provided or are otherwise unusable.
        /// </summary>
        IncorrectData = 4,
        
        /// <summary>
        /// The profile indicated in the signature request message is not known.
        /// </summary>
        IncorrectProfile = 5,
        
        /// <summary>
        /// The client's signature is received but deemed invalid
        /// </summary>
        IncorrectSignature = 7,
        
        /// <summary>
        /// The nonce and/or returnToken were not recognised
        /// </summary>
        UnknownSigner = 8,
        
        /// <summary>
        /// The signer rejected the transaction because the request options did not meet a security requirement
        /// </summary>
        IncorrectRequestOptions = 9,

        /// <summary>
        /// Signing is not supported
        /// </summary>
        Unsupported = 10,

        /// <summary>
        /// The signer's app has disconnected
        /// </summary>
        Disconnected = 11,

        /// <summary>
        /// An unexpected situation occurred and the reason is listed in the Debug Information logs
        /// </summary>
        Error = 12,

        /// <summary>
        /// The signer entered a wrong PIN
        /// </summary>
        WrongPin = 13
    }
}

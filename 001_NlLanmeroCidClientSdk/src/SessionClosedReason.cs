namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// Reasons that a session can be closed
    /// </summary>
    public enum SessionClosedReason
    {
        /// <summary>
        /// The separate signer app has disconnected
        /// </summary>
        Disconnected = 1,
        /// <summary>
        /// The signer app has requested the session to be closed
        /// </summary>
        SignerRequested = 2,
        /// <summary>
        /// The application has requested the session to be closed
        /// </summary>
        ApplicationRequested = 3,
        /// <summary>
        /// The secure element has been removed from the device
        /// </summary>
        SecureElementRemoved = 4
    }
}

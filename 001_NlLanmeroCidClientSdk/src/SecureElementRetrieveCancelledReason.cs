using System;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// Reasons that a retrieve of a secure element can be cancelled
    /// </summary>
    public enum SecureElementRetrieveCancelledReason
    {
        /// <summary>
        /// Retrieving the card information timed out
        /// </summary>
        [Obsolete]
        TimedOut = 1,

        /// <summary>
        /// The application does not have the required permissions to retrieve the container.
        /// </summary>
        Unsupported = 2,

        /// <summary>
        /// The container is either not present or not supported by the device. Sometimes this may be caused because the NFC module is switched of.
        /// </summary>
        SecureElementUnavailable = 3,

        /// <summary>
        /// The session is not open
        /// </summary>
        SessionNotOpen = 4,

        /// <summary>
        /// The signer's app has disconnected
        /// </summary>
        Disconnected = 5,

        /// <summary>
        /// An unexpected situation occurred and the reason is listed in the Debug Information logs
        /// </summary>
        Error = 6
    }
}

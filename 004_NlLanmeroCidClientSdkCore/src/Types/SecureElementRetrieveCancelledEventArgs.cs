namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    /// <summary>
    /// Raised when reading the card stops early.
    /// </summary>
    internal delegate void SecureElementRetrieveCancelledEventHandler(object sender, SecureElementRetrieveCancelledEventArgs eventArgs);

    /// <summary>
    /// Starts at 1, so a default 0 is not a valid reason. The values run from 1 to 6.
    /// </summary>
    internal enum SecureElementRetrieveCancelledReason
    {
        TimedOut = 1,
        Unsupported,
        SecureElementUnavailable,
        SessionNotOpen,
        Disconnected,
        Error
    }
}

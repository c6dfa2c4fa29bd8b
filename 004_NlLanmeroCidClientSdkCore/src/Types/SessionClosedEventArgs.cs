namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    /// <summary>
    /// Raised when a session closes. The reason says why.
    /// </summary>
    internal delegate void SessionClosedEventHandler(object sender, SessionClosedEventArgs eventArgs);

    /// <summary>
    /// Nill is 0 and is also the default value of the enum.
    /// </summary>
    internal enum SessionClosedReason
    {
        Nill,
        Disconnected,
        SignerRequested,
        ApplicationRequested,
        SecureElementRemoved,
        Expired
    }
}

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    /// <summary>
    /// Raised when a session has been signed.
    /// </summary>
    internal delegate void SessionSignedEventHandler(object sender, SessionSignedEventArgs eventArgs);
}

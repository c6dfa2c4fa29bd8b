namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    /// <summary>
    /// Raised when a session has opened.
    /// </summary>
    internal delegate void SessionOpenedEventHandler(object sender, SessionOpenedEventArgs eventArgs);
}

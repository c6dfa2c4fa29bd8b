namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    /// <summary>
    /// Raised when a session has been initialized.
    /// </summary>
    internal delegate void SessionInitializedEventHandler(object sender, SessionInitializedEventArgs eventArgs);
}

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    /// <summary>
    /// Raised when a card is inserted.
    /// </summary>
    internal delegate void SecureElementInsertedEventHandler(object sender, SecureElementInsertedEventArgs eventArgs);
}

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    /// <summary>
    /// Raised with the card data once it has been read.
    /// </summary>
    internal delegate void SecureElementRetrievedEventHandler(object sender, SecureElementRetrievedEventArgs eventArgs);
}

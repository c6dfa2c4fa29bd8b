namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// Events that are triggered on retrieval cancellation of secure elements
    /// </summary>
    public delegate void SecureElementRetrieveCancelledEventHandler(object sender, SecureElementRetrieveCancelledEventArgs eventArgs);
}

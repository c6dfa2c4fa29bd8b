namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// Events that are triggered on retrieval of a secure element
    /// </summary>
    public delegate void SecureElementRetrievedEventHandler(object sender, SecureElementRetrievedEventArgs eventArgs);
}

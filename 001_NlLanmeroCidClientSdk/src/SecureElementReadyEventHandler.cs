namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// Events that are triggered on readiness of the secure element
    /// </summary>
    public delegate void SecureElementReadyEventHandler(object sender, SecureElementReadyEventArgs eventArgs);
}

namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// Events that are triggered on removal of a secure elements
    /// </summary>
    public delegate void SecureElementRemovedEventHandler(object sender, SecureElementRemovedEventArgs eventArgs);
}

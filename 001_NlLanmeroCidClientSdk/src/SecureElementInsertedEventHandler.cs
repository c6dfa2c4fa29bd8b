namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// Events that are triggered on insertion of secure elements
    /// </summary>
    public delegate void SecureElementInsertedEventHandler(object sender, SecureElementInsertedEventArgs eventArgs);
}

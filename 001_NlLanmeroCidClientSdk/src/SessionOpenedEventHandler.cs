namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// Events that are triggered on opening of a session
    /// </summary>
    public delegate void SessionOpenedEventHandler(object sender, SessionOpenedEventArgs eventArgs);
}

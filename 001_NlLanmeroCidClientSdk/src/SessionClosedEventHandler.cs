namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// Events that are triggered on closing of the session
    /// </summary>
    public delegate void SessionClosedEventHandler(object sender, SessionClosedEventArgs eventArgs);
}

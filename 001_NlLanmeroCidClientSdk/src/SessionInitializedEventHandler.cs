namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// Events that are triggered on setting up a new session
    /// </summary>
    public delegate void SessionInitializedEventHandler(object sender, SessionInitializedEventArgs eventArgs);
}

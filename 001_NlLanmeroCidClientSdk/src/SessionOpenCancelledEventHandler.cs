namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// Events that are triggered on cancellation of opening a session
    /// </summary>
    public delegate void SessionOpenCancelledEventHandler(object sender, SessionOpenCancelledEventArgs eventArgs);
}

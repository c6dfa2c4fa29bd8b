namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// Events that are triggered on logging items
    /// </summary>
    public delegate void LogEventHandler(object sender, LogEventArgs eventArgs);
}

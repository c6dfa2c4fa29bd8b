namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    /// <summary>
    /// Raised with the session found by RetrieveSession.
    /// </summary>
    internal delegate void SessionRetrievedEventHandler(object sender, SessionRetrievedEventArgs eventargs);
}

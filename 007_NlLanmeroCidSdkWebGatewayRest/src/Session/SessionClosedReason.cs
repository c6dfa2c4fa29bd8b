namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Session
{
    /// <summary>
    /// Same members and values as the core SessionClosedReason, so the two convert by cast.
    /// </summary>
    internal enum SessionClosedReason
    {
        Nill,
        Disconnected,
        SignerRequested,
        ApplicationRequested,
        SecureElementRemoved,
        Expired
    }
}

/*
 * States a session can be reported in, from opening through open to closed.
 */
namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Session
{
    internal enum SessionStatus
    {
        Cancelled,
        Closed,
        Disconnected,
        Expired,
        Open,
        Opening,
        Accepting
    }
}

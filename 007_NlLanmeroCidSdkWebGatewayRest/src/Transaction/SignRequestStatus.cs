/*
 * States of a sign request, from open through signing and signature validation to the failure
 * endings; declaration order gives the numeric values, Open being 0.
 */
namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Transaction
{
    public enum SignRequestStatus
    {
        Open,
        SessionOpen,
        Responded,
        Signed,
        ValidSignature,
        InvalidSignature,
        Rejected,
        Cancelled,
        Expired,
        Stopped,
        Failed,
        SessionClosed,
        SessionUnknownOrClosed,
        UnknownSigner
    }
}

namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Event
{
    /// <summary>
    /// The event kinds the gateway pushes; parsed by name from EventResponse.ResponseType.
    /// </summary>
    internal enum EventResponseType
    {
        SessionOpenedResponse,
        SessionClosedResponse,
        SessionOpenFailedResponse,
        TransactionFailedResponse,
        TransactionFinishedResponse,
        DataEntrySubmittedResponse,
        TransactionSubmittedResponse,
        HeartbeatResponse
    }
}

using System;

namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Transaction
{
    /// <summary>
    /// Wrapper for the session that is returned when a client submits a dataentry. Use this for the client submits.
    /// </summary>
    internal class DataEntrySubmittedResponse
    {
        /// <summary>
        /// Payload is kept as the raw string the server sent.
        /// </summary>
        public Guid Id { get; set; }
        public Guid SessionId { get; set; }
        public string Payload { get; set; }
    }
}

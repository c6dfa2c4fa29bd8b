using System;

namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Transaction
{
    /// <summary>
    /// Wrapper for the transaction that is send from the server in case a transaction has failed.
    /// </summary>
    internal class TransactionFailedResponse
    {
        /// <summary>
        /// Failure event identifying the transaction, session, user and final status.
        /// </summary>
        public Guid TransactionId { get; set; }

        public Guid SessionId { get; set; }

        public string Username { get; set; }

        public SignRequestStatus Status { get; set; }
    }
}

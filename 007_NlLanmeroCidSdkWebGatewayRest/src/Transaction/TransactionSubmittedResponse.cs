using System;

namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Transaction
{
    /// <summary>
    /// Wrapper for the transaction that is send from the server side to model the event that a transaction has been submitted.
    /// </summary>
    internal class TransactionSubmittedResponse
    {
        public Guid TransactionId { get; set; }
        /// <summary>
        /// The submitted bag as echoed by the server with its transaction id.
        /// </summary>
        public SignDataRequestBag SignDataRequestBag { get; set; }
    }
}

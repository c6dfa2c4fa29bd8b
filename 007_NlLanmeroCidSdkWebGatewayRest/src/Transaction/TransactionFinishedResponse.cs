using System;
using System.Collections.Generic;

namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Transaction
{
    /// <summary>
    /// Wrapper for the transaction that is send from the server in case a transaction has finished successfully.
    /// </summary>
    internal class TransactionFinishedResponse
    {
        public Guid TransactionId { get; set; }
        public Guid SessionId { get; set; }
        public string Username { get; set; }

        /// <summary>
        /// Signed results as a list of key/value items, one per signed request.
        /// </summary>
        public List<SignedDataBagItem> SignedDataBag { get; set; }
    }
}

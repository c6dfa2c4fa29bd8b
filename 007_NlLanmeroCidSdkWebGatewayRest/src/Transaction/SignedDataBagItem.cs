/*
 * Key/value entry pairing a Guid with one SignedData, as listed in TransactionFinishedResponse.
 */
using System;

namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Transaction
{
    public class SignedDataBagItem
    {
        public Guid Key { get; set; }
        public SignedData Value { get; set; }
    }
}

/*
 * Links an id and the SignDataRequest id it belongs to with the returned data text and a reference
 * id. The empty constructor leaves both Guids as Guid.Empty and both strings null; the other sets
 * all four.
 */
using System;

namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Transaction
{
    /// <summary>
    /// Signed data class that contains the result of a signrequest
    /// </summary>
    public sealed class SignedData
    {
        public SignedData()
        {
        }

        public SignedData(Guid id, Guid signDataRequestId, string data, string referenceId)
        {
            Id = id;
            SignDataRequestId = signDataRequestId;
            Data = data;
            ReferenceId = referenceId;
        }

        public Guid Id { get; set; }

        public Guid SignDataRequestId { get; set; }

        public string Data { get; set; }

        public string ReferenceId { get; set; }
    }
}

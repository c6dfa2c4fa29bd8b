/*
 * One signed result: its own ID, the ID of the SignDataRequest it refers to, the signed data, and
 * the caller's reference.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public sealed class SignedData
    {
        public SignedData()
        {
        }

        internal SignedData(Guid id, Guid signDataRequestId, string data, string referenceId)
        {
            Id = id; 
            SignDataRequestId = signDataRequestId;
            ReferenceId = referenceId;
            Data = data;
        }

        public Guid Id { get; set; }

        public Guid SignDataRequestId { get; set; }

        public string Data { get; set; }

        public string ReferenceId { get; set; }
    }
}

using System;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    /// <summary>
    /// The signature over one request; SignDataRequestId links it back to that request.
    /// </summary>
    internal class SignedData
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

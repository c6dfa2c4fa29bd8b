using System;
using Nl.Lanmero.Cid.Client.Sdk.Core.Assemblers;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    /// <summary>
    /// One item to sign. AssemblerState keeps what Prepare built, for Assemble; it stays off the
    /// wire.
    /// </summary>
    internal class SignDataRequest
    {
        public SignDataRequest()
        {
        }

        public SignDataRequest(Guid id, string data, string referenceId)
        {
            Id = id;
            Data = data;
            ReferenceId = referenceId;
        }

        public Guid Id { get; set; }

        public string Data { get; set; }

        public string ReferenceId { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public IAssemblerState AssemblerState { get; set; }
    }
}

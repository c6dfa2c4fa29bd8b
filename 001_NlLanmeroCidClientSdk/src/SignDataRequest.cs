/*
 * One piece of data to sign, with an ID and an optional caller reference.
 */
using System;
using Nl.Lanmero.Cid.Client.Sdk.Options;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public sealed class SignDataRequest
    {
        /// <summary>
        /// The public constructors always draw a new random Guid, while the internal ones take an
        /// ID, so only SDK code can recreate a request with a known ID.
        /// </summary>
        public SignDataRequest()
        {
            Id = Guid.NewGuid();
        }

        public SignDataRequest(string data, string referenceId)
        {
            Id = Guid.NewGuid();
            Data = data;
            ReferenceId = referenceId;
        }

        internal SignDataRequest(Guid id, string data)
        {
            Id = id;
            Data = data;
        }

        internal SignDataRequest(Guid id, string data, string referenceId)
        {
            Id = id;
            ReferenceId = referenceId;
            Data = data;
        }

        /// <summary>
        /// SignDataRequestBag.Add uses this as the key, so two requests that share an ID cannot go
        /// into one bag.
        /// </summary>
        public Guid Id { get; set; }

        public string ReferenceId { get; set; }

        public string Data { get; set; }
    }
}

using System;
using System.Collections.Generic;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types.Options;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    /// <summary>
    /// Requests keyed by their own Id. Profile and HashAlgorithm are shortcuts into RequestOptions
    /// and are left out of JSON. The bag is no collection, so Json.NET writes it as an object.
    /// </summary>
    internal class SignDataRequestBag
    {
        public SignDataRequestBag()
        {
            Content = new Dictionary<Guid, SignDataRequest>();
            RequestOptions = new RequestOptions();
        }

        public SignDataRequestBag(string profile, string hashAlgorithm) : this()
        {
            Profile = profile;
            HashAlgorithm = hashAlgorithm;
        }

        public Guid SessionId { get; set; }

        public Guid TransactionId { get; set; }

        public Dictionary<Guid, SignDataRequest> Content { get; set; }

        public RequestOptions RequestOptions { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public string Profile
        {
            get => RequestOptions.Profile;
            set => RequestOptions.Profile = value;
        }

        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public string HashAlgorithm
        {
            get => RequestOptions.SignatureOptions.HashAlgorithm;
            set => RequestOptions.SignatureOptions.HashAlgorithm = value;
        }

        public void Add(SignDataRequest signDataRequest)
        {
            Content.Add(signDataRequest.Id, signDataRequest);
        }
    }
}

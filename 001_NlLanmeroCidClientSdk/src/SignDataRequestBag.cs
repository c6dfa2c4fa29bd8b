/*
 * Collects sign requests keyed by their IDs, together with the RequestOptions that govern them;
 * Profile and HashAlgorithm are shortcuts into those options.
 */
using System;
using System.Collections.Generic;
using Nl.Lanmero.Cid.Client.Sdk.Options;
using Newtonsoft.Json;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public sealed class SignDataRequestBag
    {
        public SignDataRequestBag()
        {
            RequestOptions = new RequestOptions();
            // Every constructor builds fresh options, so a new bag starts with profile "hash-1"
            // and hash algorithm "sha-1" unless the constructor overrides them.
            Content = new Dictionary<Guid, SignDataRequest>();
        }

        public Guid SessionId { get; set; }

        public SignDataRequestBag(string profile)
        {
            RequestOptions = new RequestOptions();
            Content = new Dictionary<Guid, SignDataRequest>();

            Profile = profile;
        }

        public SignDataRequestBag(string profile, string hashAlgorithm)
        {
            RequestOptions = new RequestOptions();
            Content = new Dictionary<Guid, SignDataRequest>();
            Profile = profile;
            HashAlgorithm = hashAlgorithm;
        }

        /// <summary>
        /// Marked JsonIgnore because the value already serializes inside RequestOptions; reading or
        /// writing it requires RequestOptions and its SignatureOptions to be non-null.
        /// </summary>
        [JsonIgnore]
        public string HashAlgorithm
        {
            get => RequestOptions.SignatureOptions.HashAlgorithm;
            set => RequestOptions.SignatureOptions.HashAlgorithm = value;
        }

        [JsonIgnore]
        public string Profile
        {
            get => RequestOptions.Profile;
            set => RequestOptions.Profile = value;
        }

        public void Add(SignDataRequest signDataRequest)
        {
           // Dictionary.Add throws ArgumentException on a repeated ID, so adding the same request
           // twice fails rather than replacing the first.
           Content.Add(signDataRequest.Id, signDataRequest);
        }

        public Dictionary<Guid, SignDataRequest> Content { get; set; }

        public RequestOptions RequestOptions { get; set; }
    }
}

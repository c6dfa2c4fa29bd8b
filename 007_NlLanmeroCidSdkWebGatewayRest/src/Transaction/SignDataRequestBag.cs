using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.JsonConverters;

namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Transaction
{
    /// <summary>
    /// Requests keyed by id plus the options sent with them.
    /// </summary>
    public sealed class SignDataRequestBag 
    {
        /// <summary>
        /// The generation timestamp for this data object.
        /// </summary>
        public DateTime Instant { get; } = DateTime.UtcNow;

        public Guid TransactionId { get; set; }

        public Guid SessionId { get; set; }

        /// <summary>
        /// Used to retrieve hash algorithm from Content
        /// </summary>
        /// <value>
        /// The algorithm.
        /// </value>
        [JsonIgnore]
        public string HashAlgorithm
        {
            // Reads through RequestOptions, so both throw when RequestOptions or its
            // SignatureOptions is null.
            get => RequestOptions.SignatureOptions.HashAlgorithm;
            set => RequestOptions.SignatureOptions.HashAlgorithm = value;
        }
        
        /// <summary>
        /// Used to retrieve profile from Content
        /// </summary>
        /// <value>
        /// The profile.
        /// </value>
        [JsonIgnore]
        public string Profile
        {
            get => RequestOptions.Profile;
            set => RequestOptions.Profile = value;
        }

        /// <summary>
        /// Keys on the request id; a duplicate id throws.
        /// </summary>
        public void Add(SignDataRequest signDataRequest) => Content.Add(signDataRequest.Id, signDataRequest);
        public void Clear() => Content.Clear();
        public void Add(Guid key, SignDataRequest value) => Content.Add(key, value);
        public bool Remove(Guid key) => Content.Remove(key);
        public bool TryGetValue(Guid key, out SignDataRequest value) => Content.TryGetValue(key, out value);
        public SignDataRequest this[Guid key]
        {
            get => Content[key];
            // The indexer setter replaces an existing entry instead of throwing.
            set => Content[key] = value;
        }

        /// <summary>
        /// Content data as key/value in which key is the SignData.SignDataRequest.Id (GUID) and value is the SignData (BASE64 encoded)
        /// </summary>
        [JsonConverter(typeof(DictionaryConverter<Guid, SignDataRequest>))]
        public Dictionary<Guid, SignDataRequest> Content { get; set; } = new Dictionary<Guid, SignDataRequest>();

        /// <summary>
        /// Delegate data as key/value in which key is the respective key in localization file and value is the key/value in the delegate text
        /// </summary>
        [JsonConverter(typeof(DictionaryConverter<string, string>))]
        public Dictionary<string, string> DelegateData { get; set; } = new Dictionary<string, string>();

        public RequestOptions RequestOptions { get; set; } = new RequestOptions();
    }
}

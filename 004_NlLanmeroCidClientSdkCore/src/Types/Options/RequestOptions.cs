/*
 * Per-request settings: the profile name, signature options, display options for signature and
 * request, and an expiration date.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types.Options
{
    internal class RequestOptions
    {
        /// <summary>
        /// Defaults are profile "hash-1" with default options.
        /// </summary>
        public RequestOptions()
        {
            Profile = "hash-1";
            // Every part is created so that a default instance can be read without null checks.
            // For example, SignDataRequestBag.HashAlgorithm reads through SignatureOptions.
            SignatureOptions = new SignatureOptions();
            SignatureDisplayOptions = new SignatureDisplayOptions();
            RequestDisplayOptions = new RequestDisplayOptions();
        }

        /// <summary>
        /// Takes every part as given with no null checks, and leaves OriginalProfile null.
        /// </summary>
        public RequestOptions(string profile, SignatureOptions signatureOptions,
            SignatureDisplayOptions signatureDisplayOptions, RequestDisplayOptions requestDisplayOptions, DateTime expirationDate)
        {
            Profile = profile;
            SignatureOptions = signatureOptions;
            SignatureDisplayOptions = signatureDisplayOptions;
            RequestDisplayOptions = requestDisplayOptions;
            ExpirationDate = expirationDate;
        }

        public string Profile { get; set; }

        /// <summary>
        /// The token profile that Prepare replaced by "hash-1"; null for a plain hash.
        /// </summary>
        public string OriginalProfile { get; set; }

        public SignatureOptions SignatureOptions { get; set; }

        public SignatureDisplayOptions SignatureDisplayOptions { get; set; }

        public RequestDisplayOptions RequestDisplayOptions { get; set; }

        /// <summary>
        /// The parameterless constructor leaves this at DateTime.MinValue; only the full
        /// constructor fills it.
        /// </summary>
        public DateTime ExpirationDate { get; set; }
    }
}

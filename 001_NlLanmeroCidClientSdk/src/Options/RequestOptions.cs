/*
 * Groups the settings for a signing request: the profile, signature options, signature and request
 * display options, and an expiration date. The public constructor fills every part with defaults,
 * while the internal ones take ready-made parts.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk.Options
{
    public class RequestOptions
    {
        public RequestOptions()
        {
            // This default profile and SignatureOptions' default hash algorithm are what a new
            // SignDataRequestBag reports as its Profile and HashAlgorithm.
            Profile = "hash-1";
            SignatureOptions = new SignatureOptions();
            SignatureDisplayOptions = new SignatureDisplayOptions();
            RequestDisplayOptions = new RequestDisplayOptions();
        }

        /// <summary>
        /// Leaves ExpirationDate at default(DateTime), as the public constructor does; only the
        /// overload below sets it.
        /// </summary>
        internal RequestOptions(string profile, SignatureOptions signatureOptions,
            SignatureDisplayOptions signatureDisplayOptions, RequestDisplayOptions requestDisplayOptions)
        {
            Profile = profile;
            SignatureOptions = signatureOptions;
            SignatureDisplayOptions = signatureDisplayOptions;
            RequestDisplayOptions = requestDisplayOptions;
        }

        internal RequestOptions(string profile, SignatureOptions signatureOptions,
            SignatureDisplayOptions signatureDisplayOptions, RequestDisplayOptions requestDisplayOptions, DateTime expirationDate)
        {
            Profile = profile;
            SignatureOptions = signatureOptions;
            SignatureDisplayOptions = signatureDisplayOptions;
            RequestDisplayOptions = requestDisplayOptions;
            ExpirationDate = expirationDate;
        }

        public string Profile { get; set; }

        public SignatureOptions SignatureOptions { get; set; }

        public SignatureDisplayOptions SignatureDisplayOptions { get; set; }

        public RequestDisplayOptions RequestDisplayOptions { get; set; }

        public DateTime ExpirationDate { get; set; }
    }
}

/*
 * Carries the per-request settings for signing: profile, callback URI, signature and display
 * options, expiry and a delegation flag. The parameterless constructor fills all three option
 * objects with empty defaults, while the full constructor stores whatever it is given, including
 * null.
 */
using System;

namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Transaction
{
    public class RequestOptions
    {
        private DateTime _expirationDate;

        public RequestOptions(string profile, string callbackUri, SignatureOptions signatureOptions,
            SignatureDisplayOptions signatureDisplayOptions, RequestDisplayOptions requestDisplayOptions)
        {
            Profile = profile;
            CallbackUri = callbackUri;
            SignatureOptions = signatureOptions;
            SignatureDisplayOptions = signatureDisplayOptions;
            RequestDisplayOptions = requestDisplayOptions;
        }

        public RequestOptions()
        {
            SignatureOptions = new SignatureOptions();
            SignatureDisplayOptions = new SignatureDisplayOptions();
            RequestDisplayOptions = new RequestDisplayOptions();
        }

        public string CallbackUri { get; set; }

        public string Profile { get; set; }

        public SignatureOptions SignatureOptions { get; set; }

        public SignatureDisplayOptions SignatureDisplayOptions { get; set; }

        public RequestDisplayOptions RequestDisplayOptions { get; set; }

        /// <summary>
        /// The expiration date
        /// </summary>
        public DateTime ExpirationDate
        {
            get => _expirationDate;
            set
            {
                // MinValue is also the field's default, so assigning it does nothing and keeps any
                // earlier date; setting a real date and then MinValue leaves the real date in
                // place.
                if (value == DateTime.MinValue) return;
                _expirationDate = value;
            }
        }

        public bool Delegated { get; set; }
    }
}

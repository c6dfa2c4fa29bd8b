using System;

namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Transaction
{
    public class SignDataRequest
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SignDataRequest" /> class.
        /// </summary>
        public SignDataRequest()
        {
        }

        /// <summary>
        /// Used as the key when the request is added to a bag.
        /// </summary>
        public Guid Id { get; set; }

        public string ReferenceId { get; set; }

        /// <summary>
        /// Gets or sets the data to be sign.
        /// </summary>
        /// <value>
        /// The data.
        /// </value>
        /// <remarks>
        /// IMPORTANT: This is being send as a UTF-8 BASE-64 encoded string!!
        /// </remarks>
        public string Data { get; set; }
    }
}

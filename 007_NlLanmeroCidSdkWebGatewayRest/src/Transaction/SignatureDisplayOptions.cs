using System.Collections.Generic;
using System.Text.Json.Serialization;
using Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.JsonConverters;

namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Transaction
{
    /// <summary>
    /// Display options for the signature; the property bag is never null after construction.
    /// </summary>
    public class SignatureDisplayOptions
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SignatureDisplayOptions"/> class.
        /// </summary>
        /// <param name="formattingType">Type of the formatting.</param>
        /// <param name="propertyBag">The property bag.</param>
        public SignatureDisplayOptions(string formattingType, Dictionary<string, string> propertyBag)
        {
            FormattingType = formattingType;
            // A null bag becomes empty so callers can always add to it.
            PropertyBag = propertyBag ?? new Dictionary<string, string>();
        }

        public SignatureDisplayOptions()
        {
            PropertyBag = new Dictionary<string, string>();
        }

        public string FormattingType { get; set; }

        [JsonConverter(typeof(DictionaryConverter<string, string>))]
        public Dictionary<string, string> PropertyBag { get; set; }
    }
}

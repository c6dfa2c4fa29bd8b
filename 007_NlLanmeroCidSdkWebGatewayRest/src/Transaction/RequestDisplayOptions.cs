using System.Collections.Generic;
using System.Text.Json.Serialization;
using Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.JsonConverters;

namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Transaction
{
    /// <summary>
    /// Display options for the request; the property bag is never null after construction.
    /// </summary>
    public class RequestDisplayOptions
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RequestDisplayOptions"/> class.
        /// </summary>
        /// <param name="formattingType">Type of the formatting.</param>
        /// <param name="propertyBag">The property bag.</param>
        public RequestDisplayOptions(string formattingType, Dictionary<string, string> propertyBag)
        {
            FormattingType = formattingType;
            // A null bag becomes empty, so serialisation and lookups need no null check.
            PropertyBag = propertyBag ?? new Dictionary<string, string>();
        }

        public RequestDisplayOptions()
        {
            PropertyBag = new Dictionary<string, string>();
        }

        public string FormattingType { get; set; }

        /// <summary>
        /// Uses a custom converter, so the wire shape may differ from a plain JSON object.
        /// </summary>
        [JsonConverter(typeof(DictionaryConverter<string, string>))]
        public Dictionary<string, string> PropertyBag { get; set; }
    }
}

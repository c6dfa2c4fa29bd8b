/*
 * Display settings for a request: a formatting type and a string property bag.
 */
using System.Collections.Generic;

namespace Nl.Lanmero.Cid.Client.Sdk.Options
{
    public class RequestDisplayOptions
    {
        /// <summary>
        /// Keeps the given bag as it is, which may be null, whereas the public constructor always
        /// starts with an empty bag and a null FormattingType.
        /// </summary>
        internal RequestDisplayOptions(string formattingType, Dictionary<string, string> propertyBag)
        {
            FormattingType = formattingType;
            PropertyBag = propertyBag;
        }

        public RequestDisplayOptions()
        {
            PropertyBag = new Dictionary<string, string>();
        }

        public string FormattingType { get; set; }

        public Dictionary<string, string> PropertyBag { get; set; }
    }
}

/*
 * Display settings for a signature, with the same shape as RequestDisplayOptions: a formatting
 * type plus a string property bag.
 */
using System.Collections.Generic;

namespace Nl.Lanmero.Cid.Client.Sdk.Options
{
    public class SignatureDisplayOptions
    {
        /// <summary>
        /// Stores the bag as given, possibly null, whereas the public constructor creates an empty
        /// bag and leaves FormattingType null.
        /// </summary>
        internal SignatureDisplayOptions(string formattingType, Dictionary<string, string> propertyBag)
        {
            FormattingType = formattingType;
            PropertyBag = propertyBag;
        }

        public SignatureDisplayOptions()
        {
            PropertyBag = new Dictionary<string, string>();
        }

        public string FormattingType { get; set; }

        public Dictionary<string, string> PropertyBag { get; set; }
    }
}

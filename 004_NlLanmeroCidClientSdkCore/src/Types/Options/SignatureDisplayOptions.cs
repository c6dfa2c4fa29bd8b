/*
 * Display settings for one signature: a formatting type name plus free-form string properties.
 */
using System.Collections.Generic;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types.Options
{
    internal class SignatureDisplayOptions
    {
        public SignatureDisplayOptions()
        {
            PropertyBag = new Dictionary<string, string>();
        }

        public SignatureDisplayOptions(string formattingType, Dictionary<string, string> propertyBag)
        {
            FormattingType = formattingType;
            // Keeps the caller's dictionary itself, null included, unlike the parameterless
            // constructor's empty bag.
            PropertyBag = propertyBag;
        }

        public string FormattingType { get; set; }

        public Dictionary<string, string> PropertyBag { get; set; }
    }
}

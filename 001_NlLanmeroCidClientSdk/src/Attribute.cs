/*
 * Holds one attribute: type, URA and content strings that only SDK code can set, plus a key/value
 * map.
 */
using System.Collections.Generic;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public sealed class Attribute
    {
        internal Attribute()
        {
            // Values is never null after construction, and its setter is private, so callers can
            // only fill the existing map.
            Values = new Dictionary<string, string>();
        }

        public string Type { get; internal set; }

        public string URA { get; internal set; }

        public string Content { get; internal set; }

        public Dictionary<string, string> Values { get; private set; }
    }
}

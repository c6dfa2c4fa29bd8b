using System;
using System.Collections.Generic;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    internal class Attribute
    {
        internal Attribute()
        {
            Values = new Dictionary<string, string>();
        }

        internal string Type { get; set; } 
        internal string URA { get; set; }
        internal string Content { get; set; }
        internal Dictionary<string, string> Values { get; private set; }
    }
}

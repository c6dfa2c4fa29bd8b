/*
 * Plain data holder: settable Type, URA and Content strings plus a Values map, created empty, that
 * outside code can fill but not replace.
 */
using System;
using System.Collections.Generic;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    internal class Attribute
    {
        public Attribute()
        {
            Values = new Dictionary<string, string>();
        }

        public string Type { get; set; } 
        public string URA { get; set; }
        public string Content { get; set; }
        public Dictionary<string, string> Values { get; private set; }
    }
}

/*
 * Pairs a data entry with its attribute map; both references are fixed at construction, though the
 * objects themselves stay mutable.
 */
using System.Collections.Generic;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public class DataEntryStoreEntry
    {
        public DataEntry DataEntry { get; }

        public Dictionary<string, string> Attributes { get; }

        public DataEntryStoreEntry(DataEntry dataEntry, Dictionary<string, string> attributes)
        {
            DataEntry = dataEntry;
            Attributes = attributes;
        }
    }
}

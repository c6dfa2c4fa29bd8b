/*
 * Plain data holder for one data entry: its ID, type, version, timestamps, owning session, payload
 * and signature, all freely settable.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public class DataEntry
    {
        public Guid Id { get; set; }

        public DataEntryType Type { get; set; }

        public int Version { get; set; }

        public DateTime Instant { get; set; }

        public DateTime ExpiresOn { get; set; }

        public Guid SessionId { get; set; }

        public string Payload { get; set; }

        public string Signature { get; set; }
    }
}

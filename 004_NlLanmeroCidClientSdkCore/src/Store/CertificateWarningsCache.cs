using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Store
{
    /// <summary>
    /// The last validation result of a session's certificates, one entry per key usage, so a sign
    /// need not validate the same certificate again within five minutes.
    /// </summary>
    internal class CertificateWarningsCache
    {
        private readonly ConcurrentDictionary<KeyUsage, CertificateWarningsCacheEntry> _entries =
            new ConcurrentDictionary<KeyUsage, CertificateWarningsCacheEntry>();

        /// <summary>
        /// Keeps a copy, since the list given is also the certificate's own Warnings.
        /// </summary>
        internal void CacheWarningsFor(Certificate certificate, IEnumerable<CertificateWarning> certificateWarnings)
        {
            _entries[certificate.KeyUsage] = new CertificateWarningsCacheEntry(certificate.KeyUsage, certificateWarnings.ToList());
        }

        /// <summary>
        /// Null when nothing is cached for the certificate's key usage or the entry is out of date.
        /// </summary>
        internal IEnumerable<CertificateWarning> GetWarningsFor(Certificate certificate)
        {
            return _entries.TryGetValue(certificate.KeyUsage, out var entry) && !entry.OutDated
                ? entry.CertificateWarnings
                : null;
        }
    }
}

/*
 * Holds the certificate warnings for one key usage, along with the UTC time they were captured,
 * and reports itself outdated five minutes after that.
 */
using System;
using System.Collections.Generic;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Store
{
    internal class CertificateWarningsCacheEntry
    {
        #region fields
        internal DateTime TimestampDateTime { get; }    
        internal readonly TimeSpan SecureElementExpirationTimeSpan = new TimeSpan(0, 5, 0);
        #endregion fields
        #region constructor

        internal CertificateWarningsCacheEntry(KeyUsage keyUsage, IEnumerable<CertificateWarning> certificateWarnings)
        {
            TimestampDateTime = DateTime.UtcNow;
            KeyUsage = keyUsage;
            CertificateWarnings = certificateWarnings;
                
        }

        internal KeyUsage KeyUsage { get; private set; }

        internal IEnumerable<CertificateWarning> CertificateWarnings { get; private set; }
        

        /// <summary>
        /// This is a strict comparison. For example, an entry created at 10:00:00 UTC is still
        /// current at exactly 10:05:00 and is outdated at any moment after.
        /// </summary>
        internal bool OutDated => TimestampDateTime.Add(SecureElementExpirationTimeSpan) <
                                  DateTime.UtcNow;

        #endregion constructor
    }
}

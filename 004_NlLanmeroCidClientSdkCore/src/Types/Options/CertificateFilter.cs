using Nl.Lanmero.Cid.Client.Sdk.Options;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types.Options
{
    /// <summary>
    /// Which key signs; defaults to client authentication, as the public filter does.
    /// </summary>
    internal class CertificateFilter
    {
        public CertificateFilter()
        {
            CertificateKeyUsageFilter = CertificateKeyUsageFilter.ClientAuthentication;
        }

        public CertificateKeyUsageFilter CertificateKeyUsageFilter { get; set; }
    }
}

/*
 * Holds one key-usage filter value, carried inside SignatureOptions; the parameterless constructor
 * defaults it to ClientAuthentication, the other takes any value, and the property stays publicly
 * settable.
 */
using CertificateKeyUsage = Nl.Lanmero.Cid.Client.Sdk.Options.CertificateKeyUsageFilter;

namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Transaction
{
    public class CertificateFilter
    {
        public CertificateFilter()
        {
            CertificateKeyUsageFilter = CertificateKeyUsage.ClientAuthentication;
        }

        public CertificateFilter(CertificateKeyUsage certificateKeyUsageFilter)
        {
            CertificateKeyUsageFilter = certificateKeyUsageFilter;
        }

        public CertificateKeyUsage CertificateKeyUsageFilter { get; set; }
    }
}

/*
 * Holds a key-usage filter, the kind of value SecureElement.SelectCertificate takes, and defaults
 * it to ClientAuthentication.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Options
{
    public class CertificateFilter
    {
        public CertificateFilter()
        {
            CertificateKeyUsageFilter = CertificateKeyUsageFilter.ClientAuthentication;
        }

        public CertificateKeyUsageFilter CertificateKeyUsageFilter { get; set; }
    }
}

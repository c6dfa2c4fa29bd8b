/*
 * Represents a secure element as metadata, a certificate list and optional attributes, and chooses
 * which certificate to use. It classifies itself once per instance: IsUzi tests the issuer CN of
 * the client-authentication certificate, and IsMobile holds when the element is not Uzi yet has a
 * non-repudiation certificate. SelectCertificate relies on IsMobile.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using Nl.Lanmero.Cid.Client.Sdk.Options;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public sealed class SecureElement
    {
        /// <summary>
        /// Cached results that stay null until first read and are never reset afterwards, so later
        /// changes to Certificates don't alter them.
        /// </summary>
        private bool? _isUzi;
        private bool? _IsMobile;

        public SecureElement()
        {
        }

        internal SecureElement(IDictionary<string, string> metaData, List<Certificate> certificates)
        {
            MetaData = new Dictionary<string, string>(metaData);
            Certificates = certificates;
        }

        internal SecureElement(IDictionary<string, string> metaData, List<Certificate> certificates, List<Attribute> attributes)
        {
            MetaData = new Dictionary<string, string>(metaData);
            Certificates = certificates;
            Attributes = attributes;
        }

        public IDictionary<string, string> MetaData { get; set; }

        /// <summary>
        /// Derived from Certificates, so it is excluded from data-contract serialization; it yields
        /// the first client-authentication certificate, or null.
        /// </summary>
        [IgnoreDataMember]
        public Certificate AuthenticationCertificate =>
            Certificates.FirstOrDefault(p => p.KeyUsage == KeyUsage.ClientAuthentication);

        public List<Certificate> Certificates { get; set; }

        public List<Attribute> Attributes { get; set; }

        internal Certificate SelectCertificate(CertificateKeyUsageFilter usageFilter)
        {
            // Example: with filter ClientAuthentication and IsMobile true, the first
            // non-repudiation certificate is returned instead. IsMobile is evaluated only when the
            // filter is not NonRepudiation, and either branch may return null.
            return usageFilter == CertificateKeyUsageFilter.NonRepudiation || IsMobile ? Certificates.FirstOrDefault(p => p.KeyUsage == KeyUsage.NonRepudiation) : AuthenticationCertificate;
        }

        bool DetermineIsUzi()
        {
            var authenticationCertificate = AuthenticationCertificate;
            if (authenticationCertificate == null)
            {
                return false;
            }

            // RawValue is decoded as Base64 text, the form in which the byte-array Certificate
            // constructor stores it.
            using var x509Certificate = new X509Certificate2(System.Convert.FromBase64String(authenticationCertificate.RawValue));
            if (x509Certificate == null)
            {
                return false;
            }

            // Example: the issuer "CN=Some CA, O=Org" splits into "CN=Some CA" and " O=Org"; the
            // first part has key CN, so "Some CA" is tested against five fixed substrings. The
            // first CN part found decides the result.
            foreach(var part in x509Certificate.Issuer.Split(','))
            {
                var res = part.Trim().Split(new char[] { '=' }, 2);
                if (res.Length == 2 && res[0].Trim() == "CN")
                {
                    var cn = res[1];
                    return cn.Contains("ZORG-ID Token CA") || cn.Contains("ZORG-ID Person CA") || cn.Contains("UZI-register Zorgverlener CA") || cn.Contains("UZI-register Medewerker op naam CA") || cn.Contains("UZI-register Medewerker niet op naam CA");
                }
            }

            return false;
        }

        /// <summary>
        /// ?? binds looser than ==, so a cached value is returned as it is; otherwise the computed
        /// value is stored and compared with true to give a plain bool.
        /// </summary>
        internal bool IsUzi => _isUzi ?? (_isUzi = DetermineIsUzi()) == true;

        bool DetermineIsMobile()
        {
            // Reads IsUzi, so computing IsMobile can also fill the Uzi cache.
            return !IsUzi && Certificates.Any(p => p.KeyUsage == KeyUsage.NonRepudiation);
        }

        internal bool IsMobile => _IsMobile ?? (_IsMobile = DetermineIsMobile()) == true;
    }
}

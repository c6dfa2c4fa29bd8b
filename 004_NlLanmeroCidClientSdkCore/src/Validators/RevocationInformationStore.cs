/*
 * Holds certificate revocation lists read from a folder and answers, per certificate, whether it
 * is revoked. Initialize parses each .crl file with BouncyCastle and keys it by issuer name.
 * ValidateRevocation finds the list for a certificate's issuer, rejects it when stale or not
 * signed by the given issuer, then checks the certificate against it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.X509;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Validators
{
    internal class RevocationInformationStore
    {
        private readonly Dictionary<string, X509Crl> _x509Crls = new Dictionary<string, X509Crl>();
        
        /// <summary>
        /// Only files directly in the folder that match *.crl are read; a file that cannot be read
        /// or parsed throws out of this method.
        /// </summary>
        public void Initialize(string path)
        {
            var files = Directory.EnumerateFiles(path, "*.crl");
            foreach (var file in files)
            {
                var data = File.ReadAllBytes(file);
                var x509Crl = ParseCrl(data);
                // Of two lists from one issuer, the most recent one is kept.
                var issuer = x509Crl.IssuerDN.ToString();
                if (!_x509Crls.TryGetValue(issuer, out var known) || known.ThisUpdate < x509Crl.ThisUpdate)
                    _x509Crls[issuer] = x509Crl;
            }
        }

        public X509Crl ParseCrl(byte[] data)
        {
            var x509CrlParser = new X509CrlParser();
            return x509CrlParser.ReadCrl(data);
        }

        /// <summary>
        /// Null means the certificate is not on a valid list. The freshness and signature checks
        /// come first, so a revoked certificate on an expired list is reported as
        /// RevocationNotChecked, not Revoked.
        /// </summary>
        internal CertificateWarning? ValidateRevocation(X509Certificate2 certificate, X509Certificate2 issuer)
        {
            var bouncyCert = new X509CertificateParser().ReadCertificate(certificate.GetRawCertData());
            if (_x509Crls.ContainsKey(bouncyCert.IssuerDN.ToString()))
            {
                // A list past its next update, or not signed by the certificate's issuer, is not
                // trusted.
                var x509Crl = _x509Crls[bouncyCert.IssuerDN.ToString()];
                if (issuer == null || x509Crl.NextUpdate < DateTime.UtcNow || !IsSignedBy(x509Crl, issuer))
                {
                    return CertificateWarning.RevocationNotChecked;
                }

                if (x509Crl.IsRevoked(bouncyCert))
                {
                    return CertificateWarning.Revoked;
                }

                return null;
            }
            // Kennelijk CRL niet aanwezig
            return CertificateWarning.RevocationNotChecked;
        }

        /// <summary>
        /// Verify throws when the signature does not match the issuer's public key; any exception,
        /// that one included, counts as not signed.
        /// </summary>
        private static bool IsSignedBy(X509Crl x509Crl, X509Certificate2 issuer)
        {
            try
            {
                x509Crl.Verify(new X509CertificateParser().ReadCertificate(issuer.GetRawCertData()).GetPublicKey());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.X509;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Validators
{
    internal class RevocationInformationStore
    {
        private readonly Dictionary<string, X509Crl> _x509Crls = new Dictionary<string, X509Crl>();
        
        public void Initialize(string path)
        {
            var files = Directory.EnumerateFiles(path, "*.crl");
            foreach (var file in files)
            {
                var data = File.ReadAllBytes(file);
                var x509Crl = ParseCrl(data);
                _x509Crls.Add(x509Crl.IssuerDN.ToString(), x509Crl);
            }
        }

        public X509Crl ParseCrl(byte[] data)
        {
            var x509CrlParser = new X509CrlParser();
            return x509CrlParser.ReadCrl(data);
        }

        internal CertificateWarning? ValidateRevocation(X509Certificate2 certificate)
        {
            var bouncyCert = new X509CertificateParser().ReadCertificate(certificate.GetRawCertData());
            if (_x509Crls.ContainsKey(bouncyCert.IssuerDN.ToString()))
            {
                if (_x509Crls[bouncyCert.IssuerDN.ToString()].IsRevoked(bouncyCert))
                {
                    return CertificateWarning.Revoked;
                }

                return null;
            }
            // Kennelijk CRL niet aanwezig
            return CertificateWarning.RevocationNotChecked;
        }
    }
}

/*
 * Builds one OCSP request for a certificate and its issuer, posts it to the first OCSP URL in the
 * certificate's AIA extension, and reads back that certificate's status. Query turns the status
 * into warnings: none for Good, Revoked for Revoked, RevocationNotChecked for anything else.
 * QueryStatus returns Unknown for every step that fails or throws, from a missing issuer or URL to
 * an HTTP error, an unsuccessful response or no matching entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using Nl.Lanmero.Cid.Client.Sdk;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.X509;

namespace PRIVIVAN.Business.AboWebSites
{
    /// <summary>
    /// Asks the OCSP responder named in a certificate's AIA extension for its revocation status.
    /// Whatever keeps a clear answer from coming back counts as Unknown.
    /// </summary>
    internal static class OcspClient
    {
        /// <summary>
        /// One shared client for every query; a responder slower than 20 s makes the call throw,
        /// which ends as Unknown.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        internal static List<CertificateWarning> Query(X509Certificate2 certificate, X509Certificate2 issuer)
        {
            switch (QueryStatus(certificate, issuer))
            {
                case CertificateStatus.Good:
                    return new List<CertificateWarning>();
                case CertificateStatus.Revoked:
                    return new List<CertificateWarning> { CertificateWarning.Revoked };
                default:
                    return new List<CertificateWarning> { CertificateWarning.RevocationNotChecked };
            }
        }

        private static CertificateStatus QueryStatus(X509Certificate2 certificate, X509Certificate2 issuer)
        {
            try
            {
                // Without the issuer no CertID can be built, so no request is sent.
                var url = issuer == null ? null : GetOcspUrl(certificate);
                if (url == null)
                {
                    return CertificateStatus.Unknown;
                }

                var bouncyIssuer = new X509CertificateParser().ReadCertificate(issuer.RawData);
                var bouncyCertificate = new X509CertificateParser().ReadCertificate(certificate.RawData);
                // The CertID holds SHA-1 hashes of the issuer's name and key plus the serial
                // number; it is also used to find the matching entry in the answer.
                var certificateId = new CertificateID(CertificateID.HashSha1, bouncyIssuer, bouncyCertificate.SerialNumber);
                var generator = new OcspReqGenerator();
                generator.AddRequest(certificateId);

                var content = new ByteArrayContent(generator.Generate().GetEncoded());
                content.Headers.ContentType = new MediaTypeHeaderValue("application/ocsp-request");
                // The call blocks the caller's thread until the answer or the timeout.
                var response = HttpClient.PostAsync(url, content).GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                {
                    return CertificateStatus.Unknown;
                }

                var ocspResponse = new OcspResp(response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult());
                if (ocspResponse.Status != OcspRespStatus.Successful)
                {
                    return CertificateStatus.Unknown;
                }

                var basicResponse = (BasicOcspResp)ocspResponse.GetResponseObject();
                // A responder may answer for several certificates; only the entry whose CertID
                // equals the one asked for is used.
                var singleResponse = basicResponse.Responses.FirstOrDefault(p => p.GetCertID().Equals(certificateId));
                if (singleResponse == null)
                {
                    return CertificateStatus.Unknown;
                }

                var status = singleResponse.GetCertStatus();
                // BouncyCastle reports a good certificate as a null status.
                if (status == null)
                {
                    return CertificateStatus.Good;
                }

                // Any other status object, such as UnknownStatus, counts as Unknown.
                return status is RevokedStatus ? CertificateStatus.Revoked : CertificateStatus.Unknown;
            }
            catch (Exception)
            {
                return CertificateStatus.Unknown;
            }
        }

        private static string GetOcspUrl(X509Certificate2 certificate)
        {
            var extension = certificate.Extensions[X509Extensions.AuthorityInfoAccess.Id];
            if (extension == null)
            {
                return null;
            }

            var access = AuthorityInformationAccess.GetInstance(Asn1Object.FromByteArray(extension.RawData));
            // Takes the first OCSP access description whose location is a URI; CA-issuer entries
            // and other name types are skipped, and null means no responder is named.
            return access.GetAccessDescriptions()
                .Where(p => p.AccessMethod.Equals(AccessDescription.IdADOcsp)
                            && p.AccessLocation.TagNo == GeneralName.UniformResourceIdentifier)
                .Select(p => DerIA5String.GetInstance(p.AccessLocation.Name).GetString())
                .FirstOrDefault();
        }
    }
}

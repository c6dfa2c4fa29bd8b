/*
 * Turns a base64 DER certificate into a flat dictionary of strings. Subject name parts come first,
 * keyed by their short name or dotted OID, and then fixed keys for issuer, serial number, validity
 * and thumbprint are added.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core.Parsers
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Security.Cryptography.X509Certificates;
    using Types;

    /// <summary>
    /// Reads the subject's name parts by their short names (CN, O, OU, C, SERIALNUMBER, …) and the
    /// certificate's issuer, serial number, validity and thumbprint.
    /// </summary>
    internal class DefaultCertificateParser : ICertificateParser
    {
        public Dictionary<string, string> Parse(string rawCertificate, SecureElement secureElement)
        {
            // The certificate arrives as base64 DER; bad base64 or bad DER throws to the caller.
            var certificate = new X509Certificate2(Convert.FromBase64String(rawCertificate));
            var fields = new Dictionary<string, string>();

            foreach (var relativeName in certificate.SubjectName.EnumerateRelativeDistinguishedNames())
            {
                var oid = relativeName.GetSingleElementType();
                // Attributes without a known short name are keyed by their dotted OID.
                var name = string.IsNullOrEmpty(oid.FriendlyName) ? oid.Value : oid.FriendlyName;
                var value = relativeName.GetSingleElementValue();
                // A repeated attribute is joined, e.g. two OU values "A" and "B" become "A, B".
                fields[name] = fields.TryGetValue(name, out var existing) ? existing + ", " + value : value;
            }

            fields["Issuer"] = certificate.Issuer;
            fields["SerialNumber"] = certificate.SerialNumber;
            // Validity dates are written in UTC round-trip form, ending in Z.
            fields["NotBefore"] = certificate.NotBefore.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            fields["NotAfter"] = certificate.NotAfter.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            fields["Thumbprint"] = certificate.Thumbprint;
            return fields;
        }
    }
}

/*
 * Describes one certificate as a raw string, a copy of its parsed fields, a list of warnings and
 * its key usage, along with the enum of warning kinds that can be attached to it.
 */
using System;
using System.Collections.Generic;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public enum CertificateWarning
    {
        BeforeValidTimeSpan,
        AfterValidTimeSpan,
        NotTrusted,
        RevocationNotChecked,
        Revoked,
        Invalid
    }

    public sealed class Certificate
    {
        internal Certificate()
        {
        }

        internal Certificate(
            string rawValue,
            IDictionary<string, string> parsedFields,
            List<CertificateWarning> warnings,
            KeyUsage keyUsage)
        {
            RawValue = rawValue;
            // The fields are copied into a new dictionary, so later changes to the caller's
            // dictionary don't show here; the warnings list, by contrast, is shared by reference.
            ParsedFields = new Dictionary<string, string>(parsedFields);
            Warnings = warnings;
            KeyUsage = keyUsage;
        }

        internal Certificate(
            byte[] value,
            IDictionary<string, string> parsedFields,
            List<CertificateWarning> warnings,
            KeyUsage keyUsage)
        {
            // Byte input is stored as Base64 text, which is the form SecureElement decodes with
            // Convert.FromBase64String when it reads RawValue.
            RawValue = Convert.ToBase64String(value);
            ParsedFields = new Dictionary<string, string>(parsedFields);
            Warnings = warnings;
            this.KeyUsage = keyUsage;
        }

        public IDictionary<string, string> ParsedFields { get; set; }

        public bool HasWarnings => Warnings.Count > 0;

        public List<CertificateWarning> Warnings { get; set; }

        public string RawValue { get; set; }

        public KeyUsage KeyUsage { get; set; }
    }
}

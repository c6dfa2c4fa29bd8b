/*
 * Contract that turns a raw certificate string and a secure element into string key-value pairs.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core.Parsers
{
    using System.Collections.Generic;
    using Types;

    internal interface ICertificateParser
    {
        Dictionary<string, string> Parse(string rawCertificate, SecureElement secureElement);
    }
}

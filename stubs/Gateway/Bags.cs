// Stand-in for the signing gateway server, used by the tests and the example.
// Reading JSON bodies, and writing sign data request bags in their REST (list) and SignalR (object) forms.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Security.Stubs.Gateway
{
    internal static class Bags
    {
        private static readonly JsonNodeOptions CaseInsensitive = new JsonNodeOptions { PropertyNameCaseInsensitive = true };

        /// <summary>Parses JSON with case-insensitive property names; null when it is not JSON.</summary>
        public static JsonNode Parse(string json)
        {
            try { return string.IsNullOrWhiteSpace(json) ? null : JsonNode.Parse(json, CaseInsensitive); }
            catch (JsonException) { return null; }
        }

        public static string Text(JsonNode n)
        {
            if (n == null) return null;
            if (n is JsonValue v && v.TryGetValue(out string s)) return s;
            return n.ToJsonString();
        }

        public static Guid Id(JsonNode n) => Guid.TryParse(Text(n), out var g) ? g : Guid.Empty;

        public static int Int(JsonNode n, int fallback = 0)
        {
            if (n is JsonValue v && v.TryGetValue(out int i)) return i;
            return int.TryParse(Text(n), out i) ? i : fallback;
        }

        public static bool Bool(JsonNode n) => n is JsonValue v && (v.TryGetValue(out bool b) ? b : string.Equals(Text(n), "true", StringComparison.OrdinalIgnoreCase));

        /// <summary>The values of a dictionary sent as a list [{"Key","Value"}] (or another value name) or as a plain object.</summary>
        public static IEnumerable<JsonObject> Values(JsonNode n, string valueName = "Value")
        {
            if (n is JsonArray a) return a.OfType<JsonObject>().Select(i => i[valueName] ?? i["Value"]).OfType<JsonObject>();
            if (n is JsonObject o) return o.Select(p => p.Value).OfType<JsonObject>();
            return Enumerable.Empty<JsonObject>();
        }

        /// <summary>A string dictionary sent as [{"Key","Value"}] or as a plain object.</summary>
        public static Dictionary<string, string> Properties(JsonNode n)
        {
            var d = new Dictionary<string, string>();
            if (n is JsonArray a)
                foreach (var i in a.OfType<JsonObject>().Where(i => i["Key"] != null)) d[Text(i["Key"])] = Text(i["Value"]);
            else if (n is JsonObject o)
                foreach (var p in o) d[p.Key] = Text(p.Value);
            return d;
        }

        public static List<Cert> Certificates(JsonNode n, string rawName) =>
            (n as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                .Select(c => new Cert { RawValue = Text(c[rawName]), KeyUsage = Int(c["KeyUsage"]) }).ToList();

        /// <summary>Reads the applicant's SignDataRequestBag (list form from the REST proxy; object form also accepted).</summary>
        public static Bag Read(JsonNode bag)
        {
            var ro = bag?["RequestOptions"];
            var so = ro?["SignatureOptions"];
            var expiration = DateTime.TryParse(Text(ro?["ExpirationDate"]), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var e) ? e : DateTime.UtcNow.AddMinutes(10);
            return new Bag
            {
                TransactionId = Id(bag?["TransactionId"]),
                Requests = Values(bag?["Content"]).Select(v => new SignRequest
                {
                    Id = Id(v["Id"]), Data = Text(v["Data"]), ReferenceId = Text(v["ReferenceId"]),
                }).ToList(),
                CallbackUri = Text(ro?["CallbackUri"]) ?? "",
                Profile = Text(ro?["Profile"]),
                OriginalProfile = Text(ro?["OriginalProfile"]),
                ExpirationDate = expiration,
                Format = Text(so?["Format"]),
                HashAlgorithm = Text(so?["HashAlgorithm"]),
                Hash = Bool(so?["Hash"]),
                KeyUsageFilter = Int(so?["CertificateFilter"]?["CertificateKeyUsageFilter"], 2),
                SignatureProperties = Properties(so?["PropertyBag"]),
                SignatureDisplayFormatting = Text(ro?["SignatureDisplayOptions"]?["FormattingType"]),
                SignatureDisplayProperties = Properties(ro?["SignatureDisplayOptions"]?["PropertyBag"]),
                RequestDisplayFormatting = Text(ro?["RequestDisplayOptions"]?["FormattingType"]),
                RequestDisplayProperties = Properties(ro?["RequestDisplayOptions"]?["PropertyBag"]),
            };
        }

        /// <summary>Signed data sent as [{"Key","signedData":{…}}] (REST) or {"&lt;id&gt;":{…}} (SignalR).</summary>
        public static List<SignedItem> ReadSigned(JsonNode n, string valueName) =>
            Values(n, valueName).Select(v => new SignedItem
            {
                Id = Id(v["Id"]), SignDataRequestId = Id(v["SignDataRequestId"]), Data = Text(v["Data"]), ReferenceId = Text(v["ReferenceId"]),
            }).ToList();

        private static object List(Dictionary<string, string> d) => d.Select(kv => new { Key = kv.Key, Value = kv.Value }).ToList();

        /// <summary>The bag as the REST signer reads it (TransactionSubmittedResponse): list-form dictionaries, filter and PropertyBag as the applicant sent them.</summary>
        public static object RestForm(Transaction t)
        {
            var b = t.Bag;
            return new
            {
                TransactionId = t.Id,
                SessionId = t.SignerSessionId,
                Content = b.Requests.Select(r => new { Key = r.Id, Value = new { r.Id, r.Data, r.ReferenceId } }).ToList(),
                DelegateData = new object[0],
                RequestOptions = new
                {
                    b.CallbackUri, b.Profile, b.OriginalProfile, b.ExpirationDate,
                    SignatureOptions = new
                    {
                        b.Format, b.HashAlgorithm, b.Hash, PropertyBag = List(b.SignatureProperties),
                        CertificateFilter = new { CertificateKeyUsageFilter = b.KeyUsageFilter },
                    },
                    SignatureDisplayOptions = new { FormattingType = b.SignatureDisplayFormatting, PropertyBag = List(b.SignatureDisplayProperties) },
                    RequestDisplayOptions = new { FormattingType = b.RequestDisplayFormatting, PropertyBag = List(b.RequestDisplayProperties) },
                },
            };
        }

        /// <summary>The bag in the core shape for a SignalR signer: object-form dictionaries, and PropertyBag "nonrepudiation"="true" turned back into filter 4.</summary>
        public static object HubForm(Transaction t)
        {
            var b = t.Bag;
            var properties = new Dictionary<string, string>(b.SignatureProperties);
            var filter = b.KeyUsageFilter;
            if (properties.TryGetValue("nonrepudiation", out var nr) && nr == "true")
            {
                properties.Remove("nonrepudiation");
                filter = 4;
            }
            return new
            {
                SessionId = t.SignerSessionId,
                TransactionId = t.Id,
                Content = b.Requests.ToDictionary(r => r.Id.ToString(), r => new { r.Id, r.Data, r.ReferenceId }),
                RequestOptions = new
                {
                    b.Profile, b.OriginalProfile, b.ExpirationDate,
                    SignatureOptions = new
                    {
                        b.Format, b.HashAlgorithm, b.Hash, PropertyBag = properties,
                        CertificateFilter = new { CertificateKeyUsageFilter = filter },
                    },
                    SignatureDisplayOptions = new { FormattingType = b.SignatureDisplayFormatting, PropertyBag = b.SignatureDisplayProperties },
                    RequestDisplayOptions = new { FormattingType = b.RequestDisplayFormatting, PropertyBag = b.RequestDisplayProperties },
                },
            };
        }
    }
}

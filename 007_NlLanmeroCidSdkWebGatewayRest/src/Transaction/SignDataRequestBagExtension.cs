/*
 * Turns a core SignDataRequestBag into a JSON string. Both public Serialize overloads first build
 * the same data part through the private Serialize(transactionId, bag). They then pass it,
 * together with either the session id (to a new d) or the signer username (to a new e), and
 * serialize that object. The data part is a tree of nested generic instances (f, g, h, i, j, c)
 * filled from the bag's content and request options. Dictionaries are flattened into arrays by
 * passing each key and value to a new c, and both times are written as UTC strings in
 * datetimeFormat.
 */
using System;
using System.Linq;
using System.Text.Json;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;
using CertificateKeyUsage = Nl.Lanmero.Cid.Client.Sdk.Options.CertificateKeyUsageFilter;

namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Transaction
{
    /// <summary>
    /// Holds no instance state; every member is static, so the output depends only on the arguments
    /// and the current UTC clock.
    /// </summary>
    internal class SignDataRequestBagExtension
    {
        /// <summary>
        /// Custom .NET format with three-digit milliseconds; 'T' and 'Z' are not specifiers and are
        /// copied literally, which is why every value is converted to UTC before it is formatted.
        /// </summary>
        static readonly string datetimeFormat = "yyyy-MM-ddTHH:mm:ss.fffZ";

        /// <summary>
        /// Session route: the session id and the data part are given to a new d, and that object is
        /// what gets serialized.
        /// </summary>
        public static string Serialize(Guid sessionId, Guid transactionId, Nl.Lanmero.Cid.Client.Sdk.Core.Types.SignDataRequestBag signDataRequestBag)
        {
            var sessionpart = new d<Guid, object>(
                sessionId,
                Serialize(transactionId, signDataRequestBag) //Note this is passing session as a property, which is captured by serializer
            );

            // No JsonSerializerOptions are passed here, unlike the proxy's _jsonSerializerOptions,
            // so the serializer's defaults apply.
            var serializedBag = JsonSerializer.Serialize(sessionpart);
            return serializedBag;
        }

        /// <summary>
        /// Same as the session overload, but the signer's username is given to a new e instead of a
        /// session id.
        /// </summary>
        public static string Serialize(string signerUsername, Guid transactionId, Nl.Lanmero.Cid.Client.Sdk.Core.Types.SignDataRequestBag signDataRequestBag)
        {
            var sessionpart = new e<string, object>(
                signerUsername,
                Serialize(transactionId, signDataRequestBag) //Note this is passing signerUsername as a property, which is captured by serializer
            );

            var serializedBag = JsonSerializer.Serialize(sessionpart);
            return serializedBag;
        }

        /// <summary>
        /// Serialize this instance to the datapart in case we have an active session (normal route.)
        /// </summary>
        /// <param name="transactionId">The transaction id.</param>
        /// <param name="signDataRequestBag"></param>
        /// <returns></returns>
        private static object Serialize(Guid transactionId, Nl.Lanmero.Cid.Client.Sdk.Core.Types.SignDataRequestBag signDataRequestBag)
        {
            // Arguments go in this order: transaction id, the content entries, the options tree,
            // and the current UTC time in datetimeFormat. Each Content entry becomes a c from its
            // key and value, in dictionary enumeration order; a null PropertyBag on the signature,
            // signature-display or request-display options yields a null array instead of an
            // exception. The key-usage filter is converted by name: its ToString() text is parsed
            // into CertificateKeyUsage, so a name that enum lacks makes Enum.Parse throw
            // ArgumentException. An explicit expiry goes through ToUniversalTime, so a Local or
            // Unspecified value is shifted by the machine's offset.
            return new f<
                Guid,
                c<Guid, Nl.Lanmero.Cid.Client.Sdk.Core.Types.SignDataRequest>[],
                g<
                    string,
                    string,
                    string,
                    h<
                        string,
                        string,
                        bool,
                        c<string, string>[],
                        i<CertificateKeyUsage>
                    >,
                    j<
                        string,
                        c<string, string>[]
                    >,
                    j<
                        string,
                        c<string, string>[]
                    >,
                    string
                >,
                string
            >(
                transactionId,
                signDataRequestBag.Content.Select(pair => new c<Guid, Nl.Lanmero.Cid.Client.Sdk.Core.Types.SignDataRequest>(pair.Key, pair.Value)).ToArray(),
                new g<
                    string,
                    string,
                    string,
                    h<
                        string,
                        string,
                        bool,
                        c<string, string>[],
                        i<CertificateKeyUsage>
                    >,
                    j<
                        string,
                        c<string, string>[]
                    >,
                    j<
                        string,
                        c<string, string>[]
                    >,
                    string
                >
                (
                    "",
                    signDataRequestBag.RequestOptions.Profile,
                    "token-3",
                    new h<
                        string,
                        string,
                        bool,
                        c<string, string>[],
                        i<CertificateKeyUsage>
                    >(
                        signDataRequestBag.RequestOptions.SignatureOptions.Format,
                        signDataRequestBag.RequestOptions.SignatureOptions.HashAlgorithm,
                        signDataRequestBag.RequestOptions.SignatureOptions.Hash,
                        signDataRequestBag.RequestOptions.SignatureOptions.PropertyBag?.Select(pair =>
                            new c<string, string>(pair.Key, pair.Value)).ToArray(),
                        new i<CertificateKeyUsage>(
                            (CertificateKeyUsage)Enum.Parse(typeof(CertificateKeyUsage),
                            signDataRequestBag.RequestOptions.SignatureOptions.CertificateFilter
                                .CertificateKeyUsageFilter.ToString()))
                    ),
                    new j<
                        string,
                        c<string, string>[]
                    >(
                        signDataRequestBag.RequestOptions.SignatureDisplayOptions.FormattingType,
                        signDataRequestBag.RequestOptions.SignatureDisplayOptions.PropertyBag?.Select(pair =>
                            new c<string, string>(pair.Key, pair.Value)).ToArray()
                    ),
                    new j<string, c<string, string>[]>(
                        signDataRequestBag.RequestOptions.RequestDisplayOptions.FormattingType,
                        signDataRequestBag.RequestOptions.RequestDisplayOptions.PropertyBag?.Select(
                            pair => new c<string, string>(pair.Key, pair.Value)).ToArray()
                    ),
                    // An unset expiry (MinValue) gets ten minutes from now.
                    (signDataRequestBag.RequestOptions.ExpirationDate == DateTime.MinValue
                        ? DateTime.UtcNow.AddMinutes(10)
                        : signDataRequestBag.RequestOptions.ExpirationDate.ToUniversalTime()).ToString(datetimeFormat)
                    ),   
                DateTime.UtcNow.ToString(datetimeFormat)
            );
        }

    }
}

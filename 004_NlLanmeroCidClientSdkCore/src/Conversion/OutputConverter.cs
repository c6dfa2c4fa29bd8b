/*
 * Builds public SDK objects from the internal Types objects, the reverse direction of
 * InputConverter. Enum reasons are cast by their numeric value, except for the internal-only
 * session values that are mapped to a public fallback. Option, request, signed data, nonce and
 * secure element objects are rebuilt through constructors or object initializers. Composite
 * objects convert their parts with the smaller methods here, and secure element conversion also
 * rebuilds its certificates and attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Nl.Lanmero.Cid.Client.Sdk.Core.Types;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types.Options;
using Nl.Lanmero.Cid.Client.Sdk.Options;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Conversion
{
    /// <summary>
    /// This class is responsible for converting internal SDK 
    /// objects to external SDK objects
    /// </summary>
    internal class OutputConverter
    {
        /// <summary>
        /// The two enums share their values, so the reason is converted by value.
        /// </summary>
        public static TransactionCancelledReason ToExternalTransactionCancellReason(Core.Types.TransactionCancelledReason transactionCancellReason)
        {
            return (TransactionCancelledReason)transactionCancellReason;
        }

        /// <summary>
        /// Nill and Expired, which only the hub sends, have no public counterpart and are reported
        /// as SignerRequested.
        /// </summary>
        public static SessionClosedReason ToExternalSessionClosedReason(Core.Types.SessionClosedReason reason)
        {
            // Every other value keeps its number through the cast, so the two enums must stay
            // aligned for those members.
            return reason == Core.Types.SessionClosedReason.Nill || reason == Core.Types.SessionClosedReason.Expired
                ? SessionClosedReason.SignerRequested
                : (SessionClosedReason)reason;
        }

        /// <summary>
        /// NotSet and Unknown have no public counterpart and are reported as Error.
        /// </summary>
        public static SessionOpenCancelledReason ToExternalSessionOpenCancelledReason(Core.Types.SessionOpenCancelledReason reason)
        {
            // The test compares underlying numbers, so it relies on NotSet and Unknown being the
            // lowest members. Every value at or below Unknown becomes Error, and the rest are cast
            // by number.
            return reason <= Core.Types.SessionOpenCancelledReason.Unknown
                ? SessionOpenCancelledReason.Error
                : (SessionOpenCancelledReason)reason;
        }

        public static SecureElementRetrieveCancelledReason ToExternalSecureElementRetrieveCancelledReason(Core.Types.SecureElementRetrieveCancelledReason reason)
        {
            // A plain numeric cast: an internal value with no external member still converts, to
            // an unnamed external value, without any error.
            return (SecureElementRetrieveCancelledReason)reason;
        }

        public static Options.RequestDisplayOptions ToExternalRequestDisplayOptions(Core.Types.Options.RequestDisplayOptions internalRequestDisplayOptions)
        {

            var externalRequestDisplayOptions = new Options.RequestDisplayOptions(internalRequestDisplayOptions.FormattingType, internalRequestDisplayOptions.PropertyBag);
            return externalRequestDisplayOptions;

        }

        public static Options.RequestOptions ToExternalRequestOptions(Core.Types.Options.RequestOptions requestOptions)
        {
            // Each nested option object is rebuilt by its own method in this class, and Profile
            // and ExpirationDate are copied across unchanged.
            var externalRequestOptions = new Options.RequestOptions(requestOptions.Profile, ToExternalSignatureOptions(requestOptions.SignatureOptions), ToExternalSignatureDisplayOptions(requestOptions.SignatureDisplayOptions), ToExternalRequestDisplayOptions(requestOptions.RequestDisplayOptions), requestOptions.ExpirationDate);
            return externalRequestOptions;
        }

        public static Options.SignatureDisplayOptions ToExternalSignatureDisplayOptions(Core.Types.Options.SignatureDisplayOptions signatureDisplayOptions)
        {
            var externalSignatureDisplayOptions = new Options.SignatureDisplayOptions(signatureDisplayOptions.FormattingType, signatureDisplayOptions.PropertyBag);
            return externalSignatureDisplayOptions;
        }

        public static Options.SignatureOptions ToExternalSignatureOptions(Core.Types.Options.SignatureOptions signatureOptions)
        {
            var externalSignatureOptions = new Options.SignatureOptions(signatureOptions.Format, signatureOptions.HashAlgorithm, signatureOptions.Hash, signatureOptions.PropertyBag);
            // As on the input side, the filter is set after construction on the CertificateFilter
            // that the new options hold.
            externalSignatureOptions.CertificateFilter.CertificateKeyUsageFilter = signatureOptions.CertificateFilter.CertificateKeyUsageFilter;
            return externalSignatureOptions;
        }

        public static SignDataRequestBag ToExternalSignDataRequestBag(Core.Types.SignDataRequestBag signDataRequestBag)
        {
            var externalSignDataRequestBag = new SignDataRequestBag();
            externalSignDataRequestBag.RequestOptions = ToExternalRequestOptions(signDataRequestBag.RequestOptions);
            // Options are converted first; then each internal request is rebuilt and added in the
            // order Content.Values yields them.
            foreach (var internalSignDataRequest in signDataRequestBag.Content.Values)
            {
                externalSignDataRequestBag.Add(ToExternalSignDataRequest(internalSignDataRequest));
            }
            return externalSignDataRequestBag;
        }

        public static SignedData ToExternalSignedData(Core.Types.SignedData signedData, string referenceId)
        {
            // All four values, ReferenceId included, are taken from signedData itself.
            var externalSignedData = new SignedData(signedData.Id, signedData.SignDataRequestId, signedData.Data, signedData.ReferenceId);
            return externalSignedData;
        }

        public static SignedDataBag ToExternalSignedDataBag(Core.Types.SignedDataBag signedDataBag)
        {
            // ToDictionary keys each converted item by its Id, so two items with the same Id make
            // it throw ArgumentException. The dictionary and the transaction id then go into the
            // external bag's constructor.
            var externalSignedDataBag = new SignedDataBag(signedDataBag.Values.ToDictionary(signedData => signedData.Id, signedData => ToExternalSignedData(signedData, signedData.ReferenceId)), signedDataBag.TransactionId);
            return externalSignedDataBag;
        }

        public static SignDataRequest ToExternalSignDataRequest(Core.Types.SignDataRequest signDataRequest)
        {
            var externalSignDataRequest = new SignDataRequest(signDataRequest.Id, signDataRequest.Data, signDataRequest.ReferenceId);
            return externalSignDataRequest;
        }

        public static NonceInformation ToExternalNonceInformation(Core.Types.NonceInformation internalNonceInformation)
        {
            // Copies each of the eight listed properties one to one, including both certificates
            // and both signatures.
            var externalNonceInformation = new NonceInformation()
            {
                SessionId = internalNonceInformation.SessionId,
                ApplicantCertificate = internalNonceInformation.ApplicantCertificate,
                ApplicantSignature = internalNonceInformation.ApplicantSignature,
                ApplicationName = internalNonceInformation.ApplicationName,
                Nonce = internalNonceInformation.Nonce,
                ServerCertificate = internalNonceInformation.ServerCertificate,
                ServerSignature = internalNonceInformation.ServerSignature,
                ServerDataTime = internalNonceInformation.ServerDataTime
            };
            return externalNonceInformation;
        }

        public static Certificate ToExternalCertificate(Types.Certificate internalCertificate)
        {
            // The external certificate starts with an empty dictionary and an empty warning list.
            // Key usage is matched by member name through Enum.Parse, which throws
            // ArgumentException for a name missing from the external enum.
            var externalCertificate = new Certificate(internalCertificate.RawValue, new Dictionary<string, string>(), new List<CertificateWarning>(), (KeyUsage)Enum.Parse(typeof(KeyUsage), internalCertificate.KeyUsage.ToString()));
            return externalCertificate;
        }

        public static SecureElement ToExternalSecureElement(Nl.Lanmero.Cid.Client.Sdk.Core.Types.SecureElement internalSecureElement)
        {
            // Certificates are converted first, in order, and attributes next; then the element is
            // assembled from both.
            var externalCertificates = new List<Certificate>();
            foreach (var internalCertificate in internalSecureElement.Certificates)
            {
                var externalCertificate = ToExternalCertificate(internalCertificate);
                externalCertificates.Add(externalCertificate);
            }

            var externalAttributes = new List<Attribute>();
            // A null Attributes collection yields an empty attribute list rather than an error.
            if (internalSecureElement.Attributes != null)
            {
                foreach (var internalAttribute in internalSecureElement.Attributes)
                {
                    var externalAttribute = new Attribute();
                    externalAttribute.Content = internalAttribute.Content;
                    externalAttribute.URA = internalAttribute.URA;
                    externalAttribute.Type = internalAttribute.Type;
                    // Each key and value pair is added to the new attribute's Values collection,
                    // which has to exist already after the Attribute constructor runs.
                    foreach (var value in internalAttribute.Values)
                    {
                        externalAttribute.Values.Add(value.Key, value.Value);
                    }
                    externalAttributes.Add(externalAttribute);
                }
            }

            var metaData = new System.Collections.Generic.Dictionary<string, string>();
            foreach (var item in internalSecureElement?.MetaData)
            {
                metaData.Add(item.Key, item.Value);
            }

            // The element is built from the converted certificates and attributes together with
            // the internal MetaData collection.
            var externalSecureElement = new SecureElement(internalSecureElement.MetaData, externalCertificates, externalAttributes);

            return externalSecureElement;
        }
    }
}

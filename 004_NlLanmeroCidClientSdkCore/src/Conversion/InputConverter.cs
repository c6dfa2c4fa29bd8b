/*
 * Builds internal Types and Types.Options objects from their external SDK counterparts, copying
 * values field by field through each type's constructor. Composite conversions call the smaller
 * ones: a request bag converts its request options, which pull in signature, signature display and
 * request display options, and then each request. A signed data bag converts each signed data
 * item, and a secure element converts each certificate. Every method creates new objects and
 * writes nothing back to its input. No method checks for null, so a null argument, or a null
 * options object inside one, throws NullReferenceException.
 */
using System;
using System.Collections.Generic;

using Nl.Lanmero.Cid.Client.Sdk.Core.Types;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types.Options;
using Nl.Lanmero.Cid.Client.Sdk.Options;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Conversion
{
    /// <summary>
    /// This class is responsible for converting external SDK 
    /// objects to internal SDK objects
    /// </summary>
    internal static class InputConverter
    {
        public static Types.SignDataRequestBag ToInternalSignDataRequestBag(SignDataRequestBag externalSignDataRequestBag)
        {
            var internalSignDataRequestBag = new Types.SignDataRequestBag();

            var internalRequestOptions = ToInternalRequestOptions(externalSignDataRequestBag.RequestOptions);
            internalSignDataRequestBag.RequestOptions = internalRequestOptions;

            // Requests are added in the order Content.Values yields them, and each call is also
            // given the bag's Profile.
            foreach (var externalSignDataRequest in externalSignDataRequestBag.Content.Values)
            {
                internalSignDataRequestBag.Add(ToInternalSignDataReqeuest(externalSignDataRequest, externalSignDataRequestBag.Profile)); 
            }
            return internalSignDataRequestBag;
        }

        public static Types.SignDataRequest ToInternalSignDataReqeuest(SignDataRequest externalSignDataRequest, string profile)
        {
            // Copies Id, Data and ReferenceId into a new internal request.
            var internalSignDataRequest = new Types.SignDataRequest(externalSignDataRequest.Id, externalSignDataRequest.Data, externalSignDataRequest.ReferenceId);
            return internalSignDataRequest;
        }

        public static Types.Options.RequestDisplayOptions  ToInternalRequestDisplayOptions(Options.RequestDisplayOptions externalRequestDisplayOptions)
        {
            var internalRequestDisplayOptions = new Types.Options.RequestDisplayOptions(externalRequestDisplayOptions.FormattingType, externalRequestDisplayOptions.PropertyBag);
            return internalRequestDisplayOptions;

        }

        public static Types.Options.RequestOptions ToInternalRequestOptions(Options.RequestOptions externalRequestOptions)
        {
            // ExpirationDate is passed inward, and OutputConverter passes it back.
            var internalRequestOptions = new Types.Options.RequestOptions(externalRequestOptions.Profile, ToInternalSignatureOptions(externalRequestOptions.SignatureOptions), ToInternalSignatureDisplayOptions(externalRequestOptions.SignatureDisplayOptions), ToInternalRequestDisplayOptions(externalRequestOptions.RequestDisplayOptions), externalRequestOptions.ExpirationDate);
            return internalRequestOptions;
        }

        public static Types.Options.SignatureDisplayOptions ToInternalSignatureDisplayOptions(Options.SignatureDisplayOptions externalSignatureDisplayOptions)
        {
            var internalSignatureDisplayOptions = new Types.Options.SignatureDisplayOptions(externalSignatureDisplayOptions.FormattingType, externalSignatureDisplayOptions.PropertyBag);
            return internalSignatureDisplayOptions;
        }

        public static Types.Options.SignatureOptions ToInternalSignatureOptions(Options.SignatureOptions externalSignatureOptions)
        {
            var internalSignatureOptions = new Types.Options.SignatureOptions(externalSignatureOptions.Format, externalSignatureOptions.HashAlgorithm, externalSignatureOptions.Hash, externalSignatureOptions.PropertyBag);
            // The constructor takes no certificate filter, so the key usage filter is copied
            // afterwards onto the CertificateFilter object the new options already hold; that
            // object must be non-null on both sides for this line to succeed.
            internalSignatureOptions.CertificateFilter.CertificateKeyUsageFilter = externalSignatureOptions.CertificateFilter.CertificateKeyUsageFilter;
            return internalSignatureOptions;
        }

        public static SignDataRequest ToExternalSignDataRequest(SignDataRequest signDataRequest)
        {
            // Both the parameter and the result are the external SignDataRequest type here; the
            // result is a new instance holding the same Id, Data and ReferenceId.
            var externalSignDataRequest = new SignDataRequest(signDataRequest.Id, signDataRequest.Data, signDataRequest.ReferenceId);
            return externalSignDataRequest;
        }

        public static Types.SignedDataBag ToInternalSignedDataBag(SignedDataBag externalSignedDataBag)
        {
            // The transaction id goes into the constructor; items are then added keyed by their
            // own Id, so each key matches its item.
            var internalSignedDataBag = new Types.SignedDataBag(externalSignedDataBag.TransactionId);
            foreach (var externalSignedData in externalSignedDataBag.Values)
            {
                internalSignedDataBag.Add(externalSignedData.Id, ToInternalSignedData(externalSignedData));
            }
            return internalSignedDataBag;
        }

        public static SignedDataBag ToExternalSignedDataBag(Core.Types.SignedDataBag internalSignedDataBag)
        {
            var externalSignedDataBag = new SignedDataBag(internalSignedDataBag.TransactionId);
            foreach (var internalSignedData in internalSignedDataBag.Values)
            {
                externalSignedDataBag.Add(internalSignedData.Id, ToExternalSignedData(internalSignedData));
            }
            return externalSignedDataBag;
        }

        public static Types.SignedData ToInternalSignedData(SignedData externalSignDataRequest)
        {
            var signedData = new Types.SignedData(externalSignDataRequest.Id, externalSignDataRequest.SignDataRequestId, externalSignDataRequest.Data, externalSignDataRequest.ReferenceId);
            return signedData;
        }

        public static SignedData ToExternalSignedData(Types.SignedData internalSignedData)
        {
            var externalSignedData = new SignedData(internalSignedData.Id, internalSignedData.SignDataRequestId, internalSignedData.Data, internalSignedData.ReferenceId);
            return externalSignedData;
        }

        public static Types.Certificate ToInternalCertificate(Certificate externalCertificate)
        {
            // KeyUsage is converted by name: ToString gives the external member name, and
            // Enum.Parse looks it up in Types.KeyUsage, throwing ArgumentException if no member
            // has that name. A value with no external member name prints as its number, which
            // Enum.Parse accepts and keeps.
            var internalCertificate = new Types.Certificate(externalCertificate.RawValue, (Types.KeyUsage)Enum.Parse(typeof(Types.KeyUsage), externalCertificate.KeyUsage.ToString()));
            return internalCertificate;
        }

        public static Types.SecureElement ToInternalSecureElement(SecureElement externalSecureElement)
        {
            // Certificates are converted one by one, in enumeration order, into a new list;
            // MetaData is passed to the internal element without conversion.
            var internalCertificates = new List<Types.Certificate>();
            foreach (var certificate in externalSecureElement.Certificates)
            {
                var internalCertificate = ToInternalCertificate(certificate);
                internalCertificates.Add(internalCertificate);
            }

            var internalSecureElement = new Types.SecureElement(externalSecureElement.MetaData, internalCertificates);
            return internalSecureElement;
        }
    }
}

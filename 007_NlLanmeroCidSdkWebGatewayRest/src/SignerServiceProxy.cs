/*
 * Connects the signing SDK to a REST gateway. Outgoing operations become blocking POSTs to `/v1`
 * paths under _restUrl. Incoming gateway events passed to ProcessEventResponse are turned into SDK
 * types and raised as events or handed to the base class's handlers. A signer attaches through
 * RetrieveNonceInformation, which raises NonceInformationRetrieved with the session id the gateway
 * assigns. Transaction submissions then arrive as events, are converted into SDK request bags, and
 * are answered through SubmitSignedBag or SubmitRejectedBag.
 */
using Nl.Lanmero.Cid.Client.Sdk.Options;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using Nl.Lanmero.Cid.Client.Sdk.Core.Caching;
using Nl.Lanmero.Cid.Client.Sdk.Core.Validators;
using TransactionCancelledReason = Nl.Lanmero.Cid.Client.Sdk.Core.Types.TransactionCancelledReason;
using Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Transaction;
using System.Text;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;
using NonceInformation = Nl.Lanmero.Cid.Client.Sdk.Core.Types.NonceInformation;
using SecureElement = Nl.Lanmero.Cid.Client.Sdk.Core.Types.SecureElement;
using SignDataRequestBag = Nl.Lanmero.Cid.Client.Sdk.Core.Types.SignDataRequestBag;
using SignedDataBag = Nl.Lanmero.Cid.Client.Sdk.Core.Types.SignedDataBag;
using SessionOpenCancelledReason = Nl.Lanmero.Cid.Client.Sdk.Core.Types.SessionOpenCancelledReason;
using SessionClosedReason = Nl.Lanmero.Cid.Client.Sdk.Core.Types.SessionClosedReason;
using SessionRetrieveCancelledReason = Nl.Lanmero.Cid.Client.Sdk.Core.Types.SessionRetrieveCancelledReason;
using System.Text.Json;
using Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Session;
using Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Event;

namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest;

/// <summary>
/// Adds the gateway's REST calls and event translation to WebServiceProxyBase, and serves as the
/// SDK's response service and execution info.
/// </summary>
internal class SignerServiceProxy : WebServiceProxyBase, Client.Sdk.Core.Types.IResponseService, Client.Sdk.Core.Types.IExecutionInfo
{
    public SignerServiceProxy(string restUrl, X509Certificate2 clientCertificate, ILogger loggerInterface, string applicationName, bool enableCsp, ICertificateValidator certificateValidator, IChainCache chainCache, RevocationValidationType revocationValidationType, Guid groupId) : base(restUrl, clientCertificate, loggerInterface, applicationName, enableCsp, certificateValidator, chainCache, revocationValidationType, groupId)
    {
        // Registration runs inside the constructor as a blocking POST. Register logs and swallows
        // its own exceptions, so construction still succeeds when the gateway is unreachable.
        Register();
    }

    /// <summary>
    /// Builds a new SDK bag from the gateway's bag, field by field. Each request is rebuilt from
    /// its content entry's Value, so the entry keys themselves are not carried over.
    /// </summary>
    static Client.Sdk.Core.Types.SignDataRequestBag
        ConvertToSignDataRequestBag(Transaction.SignDataRequestBag signDataRequestBag)
    {
        var resultBag = new Client.Sdk.Core.Types.SignDataRequestBag();
        // Each content entry becomes one SignDataRequest with the entry's Id, Data and
        // ReferenceId. An empty Content gives an empty bag that still carries the options and ids.
        foreach (var sourceContentItem in signDataRequestBag.Content)
        {
            resultBag.Add(
                new Client.Sdk.Core.Types.SignDataRequest(sourceContentItem.Value.Id, sourceContentItem.Value.Data,
                    sourceContentItem.Value.ReferenceId));
        }

        resultBag.RequestOptions.Profile = signDataRequestBag.RequestOptions.Profile;
        resultBag.RequestOptions.ExpirationDate = signDataRequestBag.RequestOptions.ExpirationDate;
        resultBag.RequestOptions.SignatureOptions.Format = signDataRequestBag.RequestOptions.SignatureOptions.Format;
        resultBag.RequestOptions.SignatureOptions.PropertyBag = signDataRequestBag.RequestOptions.SignatureOptions.PropertyBag;
        resultBag.RequestOptions.SignatureOptions.Hash = signDataRequestBag.RequestOptions.SignatureOptions.Hash;
        resultBag.RequestOptions.SignatureOptions.HashAlgorithm = signDataRequestBag.RequestOptions.SignatureOptions.HashAlgorithm;
        // The key-usage filter is copied first so that the nonrepudiation check below can override
        // it.
        resultBag.RequestOptions.SignatureOptions.CertificateFilter.CertificateKeyUsageFilter = signDataRequestBag.RequestOptions.SignatureOptions.CertificateFilter.CertificateKeyUsageFilter;
        resultBag.RequestOptions.SignatureDisplayOptions.PropertyBag = signDataRequestBag.RequestOptions.SignatureDisplayOptions.PropertyBag;
        resultBag.RequestOptions.SignatureDisplayOptions.FormattingType = signDataRequestBag.RequestOptions.SignatureDisplayOptions.FormattingType;
        resultBag.RequestOptions.RequestDisplayOptions.PropertyBag = signDataRequestBag.RequestOptions.RequestDisplayOptions.PropertyBag;
        resultBag.RequestOptions.RequestDisplayOptions.FormattingType = signDataRequestBag.RequestOptions.RequestDisplayOptions.FormattingType;

        // Only the exact, case-sensitive string "true" triggers the override. For example, a
        // PropertyBag of {"nonrepudiation":"true"} loses that key, and the filter becomes
        // NonRepudiation. "True" or "yes" leaves both the key and the copied filter unchanged.
        if (resultBag.RequestOptions.SignatureOptions.PropertyBag.ContainsKey("nonrepudiation") &&
            resultBag.RequestOptions.SignatureOptions.PropertyBag["nonrepudiation"] == "true") {
            resultBag.RequestOptions.SignatureOptions.PropertyBag.Remove("nonrepudiation");
            // This must stay after the copy of CertificateKeyUsageFilter above, or that copy would
            // overwrite the NonRepudiation setting.
            resultBag.RequestOptions.SignatureOptions.CertificateFilter.CertificateKeyUsageFilter = CertificateKeyUsageFilter.NonRepudiation;   
        }

        resultBag.SessionId = signDataRequestBag.SessionId;
        resultBag.TransactionId = signDataRequestBag.TransactionId;

        return resultBag;
    }

    /// <summary>
    /// Announces this client to the gateway. The response status is not checked; the body is only
    /// logged. Any exception is logged as an error and not rethrown.
    /// </summary>
    void Register()
    {
        try
        {
            var task = _restClient.PostAsync($"{_restUrl}/v1/register", null);
            var response = task.Result;
            var json = response.Content.ReadAsStringAsync().Result;
            _logger.LogVerbose($"Register (ResponseContent: {json}");
        }
        catch (Exception e)
        {
            _logger.LogError($"Error registering", e);
        }
    }

    /// <summary>
    /// Translates one gateway event into SDK events. Event kinds with no branch below, including
    /// TransactionFinishedResponse and HeartbeatResponse, are ignored without any callback.
    /// </summary>
    public override void ProcessEventResponse(EventResponse eventResponse)
    {
        // Data is serialized back to JSON so it can be deserialized into whichever response type
        // the event kind selects below.
        var json = System.Text.Json.JsonSerializer.Serialize(eventResponse.Data);

        switch (ParseEnum(eventResponse))
        {
            case EventResponseType.TransactionSubmittedResponse:
                TransactionSubmittedResponse? transactionSubmitted = System.Text.Json.JsonSerializer.Deserialize<TransactionSubmittedResponse>(json, _jsonSerializerOptions)!;
                // The null check still runs despite the null-forgiving operator above. A JSON null
                // payload deserializes to null and drops the event without raising anything.
                if (transactionSubmitted == null) { return; }

                // The gateway event carries no invocation id, so a fresh one is generated for each
                // submitted transaction.
                var id = Guid.NewGuid();
                InternalHandleTransactionSubmitted(transactionSubmitted.SignDataRequestBag.SessionId, id,
                    transactionSubmitted.SignDataRequestBag.TransactionId,
                    ConvertToSignDataRequestBag(transactionSubmitted.SignDataRequestBag));
                break;

            case EventResponseType.SessionClosedResponse:
                SessionClosedResponse? sessionClosedResponse = System.Text.Json.JsonSerializer.Deserialize<SessionClosedResponse>(json, _jsonSerializerOptions)!;
                if (sessionClosedResponse == null) { return; }
                // The gateway's reason is cast to SessionClosedReason by its underlying numeric
                // value, so both enums must keep matching numbers. A fresh invocation id is
                // generated here too.
                HandleSessionClosed(sessionClosedResponse.SessionId, Guid.NewGuid(), (SessionClosedReason)sessionClosedResponse.Reason);
                break;

            case EventResponseType.TransactionFailedResponse:
                TransactionFailedResponse? transactionFailedResponse = System.Text.Json.JsonSerializer.Deserialize<TransactionFailedResponse>(json, _jsonSerializerOptions)!;
                if (transactionFailedResponse == null) { return; }

                // Statuses with no specific mapping keep Error, so a cancellation event is still
                // raised for every failed response that deserializes. Rejected, Cancelled and an
                // unknown signer all become SignerCancelled.
                var reason = TransactionCancelledReason.Error;
                var status = transactionFailedResponse.Status;
                switch (status)
                {
                    case SignRequestStatus.Rejected:
                    case SignRequestStatus.Cancelled:
                        reason = TransactionCancelledReason.SignerCancelled;
                        break;
                    
                    case SignRequestStatus.Expired:
                        reason = TransactionCancelledReason.TimedOut;
                        break;
                    
                    // Stopped maps to Error explicitly, which gives the same result as the
                    // fall-through cases below.
                    case SignRequestStatus.Stopped:
                        reason = TransactionCancelledReason.Error;
                        break;
                    
                    case SignRequestStatus.InvalidSignature:
                        reason = TransactionCancelledReason.IncorrectSignature;
                        break;
                    
                    case SignRequestStatus.UnknownSigner:
                        reason = TransactionCancelledReason.SignerCancelled;
                        break;
                        
                    // Both session-related statuses collapse into SessionNotOpen, so listeners cannot
                    // tell a closed session from an unknown one.
                    case SignRequestStatus.SessionClosed:
                    case SignRequestStatus.SessionUnknownOrClosed:
                        reason = TransactionCancelledReason.SessionNotOpen;
                        break;
                    
                    case SignRequestStatus.SessionOpen:
                    case SignRequestStatus.Failed:
                    case SignRequestStatus.Open:
                    case SignRequestStatus.Responded:
                    case SignRequestStatus.Signed:
                    case SignRequestStatus.ValidSignature:
                    default:
                        break;
                }

                // Every failed response that deserializes reaches this call, each with a newly
                // generated invocation id.
                HandleTransactionCancelled(transactionFailedResponse.SessionId, Guid.NewGuid(), transactionFailedResponse.TransactionId, reason);
                break;

            case EventResponseType.TransactionFinishedResponse:
                break;

            case EventResponseType.HeartbeatResponse:
                break;
            default:
                return;
        }
    }

    /// <summary>
    /// Reading either secure-element property throws, so callers of this proxy must not query them.
    /// </summary>
    public override bool IsSecureElementInserted => throw new NotImplementedException();
    public override bool IsSecureElementReady => throw new NotImplementedException();

    /// <summary>
    /// Raises TransactionSubmitted from the event thread that called ProcessEventResponse. With no
    /// subscribers, the null-conditional invoke does nothing.
    /// </summary>
    protected void InternalHandleTransactionSubmitted(Guid sessionId, Guid invocationId, Guid transactionId, SignDataRequestBag signDataRequestBag)
    {
        TransactionSubmitted?.Invoke(this, new TransactionSubmittedEventArgs(sessionId, invocationId, transactionId,signDataRequestBag));
    }
    
    /// <summary>
    /// Called from RetrieveNonceInformation only after the attach POST succeeds and its response
    /// deserializes.
    /// </summary>
    protected void HandleNonceInformationFetched(Guid sessionId, Guid invocationId, NonceInformation nonceInformation)
    {
        NonceInformationRetrieved?.Invoke(this, new NonceInformationRetrievedEventArgs(sessionId, invocationId, nonceInformation));
    }

    /// <summary>
    /// The gateway offers no secure-element retrieval or session opening. Each request is answered
    /// at once with an Unsupported cancellation for the same session and invocation ids.
    /// </summary>
    public override void RetrieveSecureElement(Guid sessionId, Guid invocationId)
    {
        HandleSessionCancelled(sessionId, invocationId, SessionOpenCancelledReason.Unsupported);
    }

    public override void OpenAttachedSession(Guid sessionId, Guid invocationId, SecureString pin)
    {
        HandleSessionCancelled(sessionId, invocationId, SessionOpenCancelledReason.Unsupported);
    }

    public override void OpenDetachedSession(Guid sessionId, Guid invocationId, string ura)
    {
        HandleSessionCancelled(sessionId, invocationId, SessionOpenCancelledReason.Unsupported);
    }

    public override void OpenAttachedSession(Guid sessionId, Guid invocationId, X509Certificate2 certificate)
    {
        HandleSessionCancelled(sessionId, invocationId, SessionOpenCancelledReason.Unsupported);
    }

    /// <summary>
    /// Posts an empty body to the session's close endpoint and logs the reply without checking its
    /// status. This call raises no event itself. Listeners learn of a close from a
    /// SessionClosedResponse handled in ProcessEventResponse.
    /// </summary>
    public override void CloseSession(Guid sessionId, Guid invocationId, SessionClosedReason reason)
    {
        var task = _restClient.PostAsync($"{_restUrl}/v1/sessions/{sessionId}/close", null);
        var response = task.Result;
        var json = response.Content.ReadAsStringAsync().Result;
        _logger.LogVerbose($"CloseSession ({sessionId}) ResponseContent: {json}");
    }

    public override void SubmitBag(Guid sessionId, Guid invocationId, Guid transactionId,
        SignDataRequestBag signDataRequestBag)
    {
        throw new NotImplementedException();
    }

    public override void SubmitBag(string signerUserName, Guid invocationId, Guid transactionId,
        SignDataRequestBag signDataRequestBag)
    {
        throw new NotImplementedException();
    }

    public override void InitializeCaches(Guid invocationId)
    {
        throw new NotImplementedException("Not Implemented");
    }

    /// <summary>
    /// The rejection is identified solely by the transaction id in the URL and sent with an empty
    /// body. The reply is logged, not checked, and raises no event.
    /// </summary>
    public void SubmitRejectedBag(Guid sessionId, Guid invocationId, Guid transactionId, SignedDataBag signedDataBag)
    {
        var task = _restClient.PostAsync($"{_restUrl}/v1/transactions/{transactionId}/reject", null);
        var response = task.Result;
        var json = response.Content.ReadAsStringAsync().Result;
        _logger.LogVerbose($"SubmitRejectedBag ({transactionId}) ResponseContent: {json}");
    }

    /// <summary>
    /// Session retrieval is always answered with an Unsupported cancellation.
    /// </summary>
    public override void RetrieveSession(Guid sessionId, Guid invocationId)
    {
        HandleRetrieveSessionCancelled(sessionId, invocationId, SessionRetrieveCancelledReason.Unsupported);
    }

    public event NonceInformationRetrievedEventHandler NonceInformationRetrieved;
    public event TransactionSubmittedEventHandler TransactionSubmitted;

    /// <summary>
    /// Accepts an offered session by posting an empty body to its accept endpoint. The reply is
    /// logged without a status check.
    /// </summary>
    public void AcceptSession(Guid sessionId, Guid invocationId)
    {
        var task = _restClient.PostAsync($"{_restUrl}/v1/sessions/{sessionId}/accept", null);
        var response = task.Result;
        var json = response.Content.ReadAsStringAsync().Result;
        _logger.LogVerbose($"AcceptSession ({sessionId}) ResponseContent: {json}");
    }

    /// <summary>
    /// Declines an offered session through the gateway's reject endpoint, in the same blocking,
    /// log-only way as AcceptSession.
    /// </summary>
    public void CancelOpenSession(Guid sessionId, Guid invocationId, SessionOpenCancelledReason reason)
    {
        var task = _restClient.PostAsync($"{_restUrl}/v1/sessions/{sessionId}/reject", null);
        var response = task.Result;
        var json = response.Content.ReadAsStringAsync().Result;
        _logger.LogVerbose($"CancelOpenSession ({sessionId}) ResponseContent: {json}");
    }

    /// <summary>
    /// Attaches a secure element to the gateway and raises NonceInformationRetrieved with the
    /// result. A non-success status ends the call silently, so no event follows and a caller
    /// waiting for one receives nothing.
    /// </summary>
    public void RetrieveNonceInformation(Guid invocationId, string nonce, SecureElement secureElement)
    {
        // Convert.FromBase64String throws FormatException if RawValue is not valid Base64. The
        // same holds for each certificate in the loop below, and the exception escapes this
        // method.
        var certificateAsBase64String = System.Convert.FromBase64String(secureElement.AuthenticationCertificate.RawValue);
        var clientCertificates = new List<ClientCertificate>();
        foreach (var certificate in secureElement.Certificates)
        {
            // Each certificate is sent as decoded raw bytes together with its key usage, in the
            // same order as secureElement.Certificates.
            clientCertificates.Add(new ClientCertificate(System.Convert.FromBase64String(certificate.RawValue),
                certificate.KeyUsage));
        }

        var metaData = new List<ClientCertificateMetadataItem>();
        // Metadata pairs are copied one for one into gateway metadata items. An empty MetaData
        // yields an empty list, not null.
        foreach (KeyValuePair<string, string> item in secureElement.MetaData)
        {
            ClientCertificateMetadataItem clientmeta =
                new ClientCertificateMetadataItem(item.Key, item.Value);
            metaData.Add(clientmeta);
        }

        var clientCertificateBag = new ClientCertificateBag(clientCertificates, metaData);

        var data = new RegisterSignerSessionRequest(nonce, clientCertificateBag);


        // The request uses JsonSerializer's default settings, so property names follow the C#
        // declarations. The response below is read with _jsonSerializerOptions instead.
        var json = JsonSerializer.Serialize(data);

        var task = _restClient.PostAsync($"{_restUrl}/v1/sessions/attach",
            new StringContent(json, Encoding.UTF8, "application/json"));
        var response = task.Result;
        var responseContent = response.Content.ReadAsStringAsync().Result;
        _logger.LogVerbose($"RetrieveNonceInformation ({nonce}) ResponseContent: {responseContent}");
        if (!response.IsSuccessStatusCode)
        {
            return;
        }
        // If the body is the JSON literal null, the result is null despite the operator, and the
        // property reads below throw NullReferenceException.
        var registerSignerSessionResponse = JsonSerializer.Deserialize<RegisterSignerSessionResponse>(responseContent, _jsonSerializerOptions)!;
        var nonceInformation = new NonceInformation();
        nonceInformation.SessionId = registerSignerSessionResponse.sessionId;
        // The nonce is taken from the caller's argument, not from the gateway's reply. All other
        // fields come from the response.
        nonceInformation.Nonce = nonce;
        nonceInformation.ApplicationName = registerSignerSessionResponse.applicationName;
        nonceInformation.ApplicantCertificate = registerSignerSessionResponse.applicantCertificate;
        nonceInformation.ApplicantSignature = registerSignerSessionResponse.applicantSignature;
        nonceInformation.ServerSignature = registerSignerSessionResponse.serverSignature;

        // The gateway-assigned session id is used both inside nonceInformation and as the event's
        // session id, so later calls for this signer must use it.
        HandleNonceInformationFetched(registerSignerSessionResponse.sessionId, invocationId, nonceInformation);
    }

    public void SubmitSignedBag(Guid sessionId, Guid invocationId, Guid transactionId,
        SignedDataBag signedDataBag)
    {

        // Each bag entry becomes an object with properties named exactly "Key" and "signedData",
        // serialized with default settings. For example, a bag holding one entry with key K
        // produces a one-element array: [{"Key":K,"signedData":…}].
        var submitSignedDataBagRequest =
            signedDataBag.Select(pair => new { Key = pair.Key, signedData = pair.Value }).ToArray();


        var json = JsonSerializer.Serialize(submitSignedDataBagRequest);

        var task = _restClient.PostAsync($"{_restUrl}/v1/transactions/{transactionId}/submit",
            new StringContent(json, Encoding.UTF8, "application/json"));
        var response = task.Result;
        var responseContent = response.Content.ReadAsStringAsync().Result;
        // The address and body are logged only after the POST completes, so a request that throws
        // before returning leaves no log of them.
        _logger.LogVerbose($"SubmitSignedBag ({sessionId}, {transactionId}) Post address: {_restUrl}/v1/transactions/{transactionId}/submit");
        _logger.LogVerbose($"SubmitSignedBag ({sessionId}, {transactionId}) Post body: {json}");
        _logger.LogVerbose($"SubmitSignedBag ({sessionId}, {transactionId}) ResponseContent: {responseContent}");

        if (!response.IsSuccessStatusCode)
        {
            // The response body is searched as raw text, so these codes match anywhere in it, not
            // only in an error-code field. Any other failed status ends the transaction with
            // reason Error. A successful status raises no event here.
            if (responseContent.Contains("5039") || responseContent.Contains("5035"))  //wrong pin
            {
                 // This passes three arguments, without an invocation id, unlike the four-argument
                 // call in ProcessEventResponse.
                 HandleTransactionCancelled(sessionId, transactionId, TransactionCancelledReason.WrongPin);
            }
            else
            {
                HandleTransactionCancelled(sessionId, transactionId, TransactionCancelledReason.Error);
            }
        }
    }

    /// <summary>
    /// Nothing to unregister over REST; Stop disconnects.
    /// </summary>
    public void UnregisterConnection(Guid invocationId)
    {
    }

    public override void FetchDataEntries(Guid sessionId, Guid invocationId)
    {
        throw new NotImplementedException();
    }

    public override void FetchDataEntry(Guid sessionId, Guid invocationId, Guid dataEntryId)
    {
        throw new NotImplementedException();
    }

    public override void FetchDataEntry(Guid invocationId, Guid dataEntryId)
    {
        throw new NotImplementedException();
    }

    public override void SubmitBag(Guid sessionId, Guid invocationId, Guid transactionId, SignDataRequestBag signDataRequestBag,
        bool local)
    {
        throw new NotImplementedException();
    }

    public override void CheckPin(Guid sessionId, Guid invocationId, SecureString pin)
    {
        throw new NotImplementedException();
    }

    public override void SubmitSignedNonce(Guid sessionId, Guid invocationId, string signature, string nonce)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Reports the proxy as always executable and running single-threaded.
    /// </summary>
    public override bool CanExecute => true;
    /// <summary>
    /// The proxy blocks on every HTTP call with .Result, which fits the single-threaded mode it
    /// reports here.
    /// </summary>
    public override Client.Sdk.Core.ExecutionMode ExecutionMode => Client.Sdk.Core.ExecutionMode.SingleThreaded;
}

/*
 * Connects the SDK's session, signing and data-entry operations to a REST gateway, and turns the
 * gateway's pushed events into the base class's Handle* callbacks. Outgoing calls block on
 * HttpClient results and log the response body on a non-success status. They then call either a
 * cancelled handler or a success handler with the caller's invocation id. Incoming events arrive
 * in ProcessEventResponse, are read again as a typed response, have their gateway enums mapped to
 * SDK enums, and reach handlers with a newly generated invocation id. The one shared state,
 * _localTransactions, records transaction ids submitted with local set to true, so that their
 * later finished or failed events, or a failed submit, go to the internal handlers instead of the
 * public ones.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using Nl.Lanmero.Cid.Client.Sdk.Core;
using Nl.Lanmero.Cid.Client.Sdk.Core.Caching;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;
using Nl.Lanmero.Cid.Client.Sdk.Core.Validators;
using Nl.Lanmero.Cid.Client.Sdk.Options;
using Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Event;
using Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Session;
using Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Sessions;
using Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Transaction;
using Attribute = Nl.Lanmero.Cid.Client.Sdk.Core.Types.Attribute;
using DataEntry = Nl.Lanmero.Cid.Client.Sdk.DataEntry;
using SessionClosedReason = Nl.Lanmero.Cid.Client.Sdk.Core.Types.SessionClosedReason;
using SignedData = Nl.Lanmero.Cid.Client.Sdk.Core.Types.SignedData;
using SignDataRequestBag = Nl.Lanmero.Cid.Client.Sdk.Core.Types.SignDataRequestBag;
using SignerClientCertificate = Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Session.ClientCertificate;

namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest
{
  /// <summary>
  /// _restClient, _restUrl, _logger, _applicationName and _jsonSerializerOptions are not declared
  /// here and come from WebServiceProxyBase; the constructor hands every one of its arguments to
  /// the base unchanged.
  /// </summary>
  internal class ServiceProxy : WebServiceProxyBase, IResponseService, IExecutionInfo
  {
	/// <summary>
	/// Compared only against the raw body of a failed session initialize in OpenDetachedSession.
	/// </summary>
	private static readonly string OperatorNotAuthorized = "30010";
    /// <summary>
    /// Keys are transaction ids submitted with local set to true; the value repeats the key and
    /// only its presence is checked. An entry is removed when its finished or failed event is
    /// handled, or when its submit gets a non-success status. ConcurrentDictionary lets these adds
    /// and removals run on different threads without a lock.
    /// </summary>
    private ConcurrentDictionary<Guid, Guid> _localTransactions = new ConcurrentDictionary<Guid, Guid>();

    public ServiceProxy(string restUrl, X509Certificate2 clientCertificate, ILogger loggerInterface, string applicationName, bool enableCsp, ICertificateValidator certificateValidator, IChainCache chainCache, RevocationValidationType revocationValidationType, Guid groupId)
      : base(restUrl, clientCertificate, loggerInterface, applicationName, enableCsp, certificateValidator, chainCache, revocationValidationType, groupId)
    {

    }

    /// <summary>
    /// Handles one pushed gateway event. A response that deserializes to null ends the call with no
    /// handler invoked. TransactionSubmitted, Heartbeat or any type not listed leads to no action.
    /// </summary>
    public override void ProcessEventResponse(EventResponse eventResponse)
    {
        // Data is turned back into JSON text so that it can be read again below as the concrete
        // response type that the event type selects.
        string jsonString = JsonSerializer.Serialize(eventResponse.Data);
        EventResponseType eventResponseType = ParseEnum(eventResponse);
        switch (eventResponseType)
        {
            case EventResponseType.SessionOpenedResponse:
                var sessionOpenedResponse = JsonSerializer.Deserialize<SessionOpenedResponse>(jsonString, _jsonSerializerOptions);
                if (sessionOpenedResponse == null)
                    return;

                // Each signer certificate is kept as its raw bytes plus key usage in an SDK
                // Certificate, which the SecureElement then carries.
                var signerCertificates = new List<Certificate>();
                foreach (SignerClientCertificate certificate in sessionOpenedResponse?.SignerClientCertificates)
                    signerCertificates.Add(
                        new Certificate(certificate.RawData, certificate.KeyUsage)
                    );

                var signerAttributes = new List<Attribute>();

                foreach (SignerAttribute attribute in sessionOpenedResponse?.SignerAttributes)
                {
                    // Gateway names are mapped to SDK ones: DomainURA becomes URA and
                    // CertificateType becomes Type, while Content is copied as is.
                    var newAttribute = new Attribute()
                    {
                        Content = attribute.Content,
                        URA = attribute.DomainURA,
                        Type = attribute.CertificateType
                    };
                    foreach (var attr in attribute.Values)
                        newAttribute.Values.Add(attr.Key, attr.Value);
                    signerAttributes.Add(newAttribute);
                }

                // Metadata is optional: a null MetaData leaves this dictionary empty, so the
                // SecureElement always gets a non-null map.
                var meta = new Dictionary<string, string>();
                if (sessionOpenedResponse?.MetaData != null)
                    foreach (var md in sessionOpenedResponse?.MetaData)
                        meta.Add(md.Key, md.Value);
                var secureElement = new SecureElement(meta, signerCertificates, signerAttributes);
                // The event does not answer a call made through this class, so a new Guid is
                // generated as the invocation id; every branch of this switch does the same.
                HandleSessionOpened(sessionOpenedResponse.SessionId, Guid.NewGuid(), secureElement);
                break;


            case EventResponseType.SessionClosedResponse:
                var sessionClosedResponse = JsonSerializer.Deserialize<SessionClosedResponse>(jsonString, _jsonSerializerOptions);
                if (sessionClosedResponse == null)
                    return;
                // SignerRequested is the starting value, so Expired, Nill, SecureElementRemoved
                // and any reason not listed reach HandleSessionClosed as SignerRequested; for
                // example, a gateway Expired close is reported as SignerRequested.
                var closeReason = SessionClosedReason.SignerRequested;
                // The cases use the gateway's Session enum, while the assignments use the SDK enum
                // that the using alias at the top names SessionClosedReason.
                switch (sessionClosedResponse.Reason)
                {
                    case Session.SessionClosedReason.ApplicationRequested:
                        closeReason = SessionClosedReason.ApplicationRequested;
                        break;

                    case Session.SessionClosedReason.Disconnected:
                        closeReason = SessionClosedReason.Disconnected;
                        break;

                    case Session.SessionClosedReason.Expired:
                        break;

                    case Session.SessionClosedReason.Nill:
                        break;

                    case Session.SessionClosedReason.SecureElementRemoved:
                        break;

                    case Session.SessionClosedReason.SignerRequested:
                        closeReason = SessionClosedReason.SignerRequested;
                        break;
                }
                HandleSessionClosed(sessionClosedResponse.SessionId, Guid.NewGuid(), closeReason);
                break;

            case EventResponseType.SessionOpenFailedResponse:
                var sessionOpenCancelled = JsonSerializer.Deserialize<SessionOpenFailedResponse>(jsonString, _jsonSerializerOptions);
                if (sessionOpenCancelled == null)
                    return;
                // Unknown is the fallback for Closed, Open, Opening, Accepting and any status
                // not listed.
                var sessionOpenCancelledReason = SessionOpenCancelledReason.Unknown;

                // Only three statuses change the reason: Cancelled becomes SignerCancelled,
                // Disconnected stays Disconnected and Expired becomes TimedOut.
                switch (sessionOpenCancelled.Status)
                {
                    case Session.SessionStatus.Cancelled:
                        sessionOpenCancelledReason = SessionOpenCancelledReason.SignerCancelled;
                        break;
                    case Session.SessionStatus.Closed:
                        break;
                    case Session.SessionStatus.Disconnected:
                        sessionOpenCancelledReason = SessionOpenCancelledReason.Disconnected;
                        break;
                    case Session.SessionStatus.Expired:
                        sessionOpenCancelledReason = SessionOpenCancelledReason.TimedOut;
                        break;
                    case Session.SessionStatus.Open:
                        break;
                    case Session.SessionStatus.Opening:
                        break;
                    case Session.SessionStatus.Accepting:
                        break;
                }

                // Goes to HandleSessionCancelled, the same handler the attached-session overloads
                // use, not to HandleSessionOpenCancelled.
                HandleSessionCancelled(sessionOpenCancelled.SessionId, Guid.NewGuid(), sessionOpenCancelledReason);
                break;

            case EventResponseType.TransactionFailedResponse:
                var transactionFailed = JsonSerializer.Deserialize<TransactionFailedResponse>(jsonString, _jsonSerializerOptions);
                if (transactionFailed == null)
                    return;
                // Success-like statuses (ValidSignature, Responded, Signed, Stopped, SessionOpen)
                // keep Error, because this branch only runs for a failure event.
                var transactionCancelledReason = TransactionCancelledReason.Error;
                // Several gateway statuses collapse into one SDK reason: Cancelled and Rejected
                // both give SignerCancelled, SessionClosed and SessionUnknownOrClosed both give
                // SessionNotOpen, InvalidSignature gives IncorrectSignature and Expired gives
                // TimedOut.
                switch (transactionFailed.Status)
                {
                    case global::Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Transaction.SignRequestStatus.Cancelled:
                        transactionCancelledReason = TransactionCancelledReason.SignerCancelled;
                        break;
					case global::Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Transaction.SignRequestStatus.InvalidSignature:
						transactionCancelledReason = TransactionCancelledReason.IncorrectSignature;
						break;
                    case global::Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Transaction.SignRequestStatus.Expired:
                        transactionCancelledReason = TransactionCancelledReason.TimedOut;
                        break;
                    case global::Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Transaction.SignRequestStatus.Rejected:
                        transactionCancelledReason = TransactionCancelledReason.SignerCancelled;
                        break;
                    case global::Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Transaction.SignRequestStatus.SessionClosed:
                        transactionCancelledReason = TransactionCancelledReason.SessionNotOpen;
                        break;
                    case global::Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Transaction.SignRequestStatus.UnknownSigner:
                        transactionCancelledReason = TransactionCancelledReason.UnknownSigner;
                        break;
                    case global::Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Transaction.SignRequestStatus.ValidSignature:
                        break;
                    case global::Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Transaction.SignRequestStatus.Responded:
                        break;
                    case global::Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Transaction.SignRequestStatus.Signed:
                        break;
                    case global::Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Transaction.SignRequestStatus.Stopped:
                        break;
                    case global::Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Transaction.SignRequestStatus.SessionOpen:
                        break;
                    case global::Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Transaction.SignRequestStatus.SessionUnknownOrClosed:
                        transactionCancelledReason = TransactionCancelledReason.SessionNotOpen;
                        break;
                }

                Guid transactionId = transactionFailed.TransactionId;
                Guid sessionId = transactionFailed.SessionId;
                // Ids recorded by SubmitBag with local set to true go to the internal handler, and
                // all others go to the public one. Example: after SubmitBag(s, i, t, bag, true), a
                // failed event for t calls HandleInternalTransactionCancelled and removes t, so a
                // second failed event for t would reach HandleTransactionCancelled.
                if (_localTransactions.ContainsKey(transactionId))
                {
                    HandleInternalTransactionCancelled(sessionId, Guid.NewGuid(), transactionId, transactionCancelledReason);
                    // Removal comes after the handler, so if the handler throws, the id stays
                    // recorded and a later event for it is still treated as local.
                    _localTransactions.TryRemove(transactionId, out var value);
                }
                else
                {
                    HandleTransactionCancelled(sessionId, Guid.NewGuid(), transactionId, transactionCancelledReason);
                }

                break;

            case EventResponseType.TransactionFinishedResponse:
                var transactionFinishedResponse = JsonSerializer.Deserialize<TransactionFinishedResponse>(jsonString, _jsonSerializerOptions);
				if (transactionFinishedResponse == null)
                    return;

                var finishedSignDataSessionId = transactionFinishedResponse.SessionId;
                var finishedSignDataRequestBagTransactionId = transactionFinishedResponse.TransactionId;

                // The bag carries the transaction id the gateway reported, which is also the key
                // for the routing check below.
                var signedDataBag = new SignedDataBag(finishedSignDataRequestBagTransactionId);

                // Each item's Value holds the signed data. A null Value returns from the whole
                // method: items already added are dropped, no handler runs and a local id stays in
                // _localTransactions.
                foreach (SignedDataBagItem value in transactionFinishedResponse.SignedDataBag)
                {
					var signedData = value.Value;
                    if (signedData == null)
                        return;
                    // Id, SignDataRequestId, Data and ReferenceId are copied unchanged from the
                    // gateway item into the SDK SignedData.
                    signedDataBag.Add(new SignedData(signedData.Id, signedData.SignDataRequestId, signedData.Data,
						signedData.ReferenceId));
                }

                // Same routing as for failures: a recorded id goes to the internal finished
                // handler and is then removed, and any other id goes to the public handler.
                if (_localTransactions.ContainsKey(finishedSignDataRequestBagTransactionId))
                {
                    HandleInternalTransactionFinished(finishedSignDataSessionId, Guid.NewGuid(), finishedSignDataRequestBagTransactionId, signedDataBag);
					_localTransactions.TryRemove(finishedSignDataRequestBagTransactionId, out var value);
                }
                else
                {
                    HandleTransactionFinished(finishedSignDataSessionId, Guid.NewGuid(), finishedSignDataRequestBagTransactionId, signedDataBag);
                }

                break;

            case EventResponseType.DataEntrySubmittedResponse:
                var dataEntrySubmitted = JsonSerializer.Deserialize<DataEntrySubmittedResponse>(jsonString, _jsonSerializerOptions);
                if (dataEntrySubmitted == null)
                    return;
                // Only the entry id is passed on, with no session id; the entry content is loaded
                // separately from the entries endpoint that the FetchDataEntry overloads call.
                HandleDataEntrySubmitted(Guid.NewGuid(), dataEntrySubmitted.Id);
                break;

            // Submission and heartbeat events are read only for their type and call no handler
            // here.
            case EventResponseType.TransactionSubmittedResponse:
                break;

            case EventResponseType.HeartbeatResponse:
                break;
        }
    }

    public override bool IsSecureElementInserted
    {
        get { throw new NotImplementedException(); }
    }

    public override bool IsSecureElementReady
    {
        get { throw new NotImplementedException(); }
    }

    /// <summary>
    /// An empty session id is cancelled with SessionNotOpen without any HTTP call. Any non-success
    /// HTTP status is reported as TimedOut, whatever the real cause.
    /// </summary>
    public override void RetrieveSecureElement(Guid sessionId, Guid invocationId)
    {
        if (sessionId == Guid.Empty)
        {
            HandleSecureElementRetrieveCancelled(sessionId, invocationId, SecureElementRetrieveCancelledReason.SessionNotOpen);
            return;
        }

        // .Result blocks the calling thread until the GET completes; the body is read before the
        // status check so that a failure can log it.
        HttpResponseMessage response = _restClient.GetAsync($"{_restUrl}/v1/sessions/{sessionId}").Result;
        var content = response.Content.ReadAsStringAsync().Result;
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError($"RetrieveSecureElement({sessionId}) ResponseContent: {content}");
            this.HandleSecureElementRetrieveCancelled(sessionId, invocationId, SecureElementRetrieveCancelledReason.TimedOut);
            return;
        }


        // The session resource is read with the same shape as the session-opened event. As on the
        // event path, MetaData may be absent and then gives empty metadata.
        var sessionOpenedResponse = JsonSerializer.Deserialize<SessionOpenedResponse>(content, _jsonSerializerOptions);

        var signerCertificates = new List<Certificate>();
        foreach (SignerClientCertificate certificate in sessionOpenedResponse?.SignerClientCertificates)
            signerCertificates.Add(
                new Certificate(certificate.RawData, certificate.KeyUsage)
            );

        var signerAttributes = new List<Attribute>();
        foreach (global::Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Session.SignerAttribute attribute in sessionOpenedResponse?.SignerAttributes)
        {
            var newAttribute = new Attribute()
            {
                Content = attribute.Content,
                URA = attribute.DomainURA,
                Type = attribute.CertificateType
            };
            foreach (var attr in attribute.Values)
                newAttribute.Values.Add(attr.Key, attr.Value);
            signerAttributes.Add(newAttribute);
        }

        var meta = new Dictionary<string, string>();
        if (sessionOpenedResponse?.MetaData != null)
            foreach (var keyValuePair in sessionOpenedResponse?.MetaData)
                meta.Add(keyValuePair.Key, keyValuePair.Value);
        var secureElement = new SecureElement(meta, signerCertificates, signerAttributes);
        // Unlike on the event path, the caller's own invocation id is passed back here.
        HandleSecureElementRetrieved(sessionId, invocationId, secureElement);
    }

    /// <summary>
    /// Attached sessions are not supported over REST and are always cancelled with
    /// Unsupported.
    /// </summary>
    public override void OpenAttachedSession(Guid sessionId, Guid invocationId, SecureString pin)
    {
        HandleSessionCancelled(sessionId, invocationId, SessionOpenCancelledReason.Unsupported);
    }

    /// <summary>
    /// Starts a detached session by POSTing to the initialize resource of the given session id. On
    /// success, the gateway's nonce and instant go to HandleSessionInitialized. SubmitSignedNonce
    /// later posts a signature for the session and hands its own nonce argument to
    /// HandleSessionSigned.
    /// </summary>
    public override void OpenDetachedSession(Guid sessionId, Guid invocationId, string ura)
    {
        // Property names are lowercase as written, since the options below set no naming policy;
        // token is always an empty string.
        var body = new
        {
            application = _applicationName,
            token = "",
            ura = ura,
        };
        // WhenWritingNull leaves a null ura out of the JSON instead of sending null; the empty
        // token is not null and is still sent.
        var options = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };
        string jsonString = JsonSerializer.Serialize(body,options);

        HttpResponseMessage response = _restClient.PostAsync($"{_restUrl}/v1/sessions/{sessionId}/initialize",
            new StringContent(jsonString, Encoding.UTF8, "application/json")).Result;
        var content = response.Content.ReadAsStringAsync().Result;
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError($"OpenDetachedSession ({sessionId}) ResponseContent: {content}");
            // The service error code is found by substring match on the raw body, so any response
            // text containing it maps to Unauthorized.
            if (content.Contains(OperatorNotAuthorized))
            {
                // An authorization refusal goes to HandleSessionOpenCancelled, while every other
                // failure goes to HandleSessionCancelled with Error.
                HandleSessionOpenCancelled(sessionId, invocationId, SessionOpenCancelledReason.Unauthorized);
            }
            else
            {
                HandleSessionCancelled(sessionId, invocationId, SessionOpenCancelledReason.Error);
            }
            return;
        }
        
        // Read only after a success status; the Nonce and Instant of this response are forwarded
        // unchanged.
        Sessions.InitializeSessionResponse initializeSessionResponse = JsonSerializer.Deserialize<Sessions.InitializeSessionResponse>(content, _jsonSerializerOptions);

        HandleSessionInitialized(sessionId, invocationId, initializeSessionResponse.Nonce, initializeSessionResponse.Instant);
    }

    /// <summary>
    /// The certificate overload ends the same way as the PIN overload: Unsupported, with no HTTP
    /// call.
    /// </summary>
    public override void OpenAttachedSession(Guid sessionId, Guid invocationId, X509Certificate2 certificate)
    {
        HandleSessionCancelled(sessionId, invocationId, SessionOpenCancelledReason.Unsupported);
    }


    /// <summary>
    /// POSTs with no body, so reason is not sent to the gateway. A success calls no handler here;
    /// HandleSessionClosed runs only in the SessionClosedResponse branch of ProcessEventResponse. A
    /// failure is only logged and the caller gets no callback.
    /// </summary>
    public override void CloseSession(Guid sessionId, Guid invocationId, SessionClosedReason reason)
    {
        HttpResponseMessage response = _restClient.PostAsync($"{_restUrl}/v1/sessions/{sessionId}/close", null).Result;
        var content = response.Content.ReadAsStringAsync().Result;
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError($"CloseSession ({sessionId}) ResponseContent: {content}");
            return;
        }
    }

    public override void SubmitBag(Guid sessionId, Guid invocationId, Guid transactionId, SignDataRequestBag signDataRequestBag)
	{
		// The caller's bag is changed in place: a NonRepudiation key-usage filter is sent as
		// ClientAuthentication with a nonrepudiation property. The block after the POST undoes this so the caller sees its
		// original options. That undo only runs if the POST and the read return. If they throw,
		// the bag stays changed. If the caller's PropertyBag already held nonrepudiation, Add
		// throws.
		if (signDataRequestBag.RequestOptions.SignatureOptions.CertificateFilter.CertificateKeyUsageFilter == CertificateKeyUsageFilter.NonRepudiation)
		{
			signDataRequestBag.RequestOptions.SignatureOptions.CertificateFilter.CertificateKeyUsageFilter = CertificateKeyUsageFilter.ClientAuthentication;
			signDataRequestBag.RequestOptions.SignatureOptions.PropertyBag.Add("nonrepudiation", "true");
		}

		// The session-id form of Serialize is used here; the user-name overload below calls the
		// form that takes a signer user name.
		string jsonString = SignDataRequestBagExtension.Serialize(sessionId, transactionId, signDataRequestBag);
        HttpResponseMessage response = _restClient.PostAsync($"{_restUrl}/v1/transactions",
            new StringContent(jsonString, Encoding.UTF8, "application/json")).Result;
        var content = response.Content.ReadAsStringAsync().Result;

		// This block also removes a nonrepudiation entry of "true" that the caller set itself, and
		// in that case resets the filter to NonRepudiation.
		if (signDataRequestBag.RequestOptions.SignatureOptions.PropertyBag.ContainsKey("nonrepudiation") && 
			signDataRequestBag.RequestOptions.SignatureOptions.PropertyBag["nonrepudiation"] == "true")
		{
			signDataRequestBag.RequestOptions.SignatureOptions.PropertyBag.Remove("nonrepudiation");
			signDataRequestBag.RequestOptions.SignatureOptions.CertificateFilter.CertificateKeyUsageFilter = CertificateKeyUsageFilter.NonRepudiation;
		}

		// A success needs no callback here; the outcome reaches the handlers later through the
		// TransactionFinishedResponse or TransactionFailedResponse events.
		if (!response.IsSuccessStatusCode)
        {
			// A local id is forgotten and its failure goes to the internal handler, as for events.
			if (_localTransactions.TryRemove(transactionId, out _))
				HandleInternalTransactionCancelled(sessionId, invocationId, transactionId, TransactionCancelledReason.Error);
			else
				HandleTransactionCancelled(sessionId, transactionId, TransactionCancelledReason.Error);
			// Logging comes after the handler call, so an exception thrown by the handler skips
			// this log line.
			_logger.LogError($"SubitBag ({invocationId}|{sessionId}|{transactionId}) ResponseContent: {content}");
            return;
        }
    }

    /// <summary>
    /// The id is recorded before submitting so that an event arriving quickly is already routed to
    /// the internal handlers. With local false the bag is submitted for the public handlers.
    /// </summary>
    public override void SubmitBag(Guid sessionId, Guid invocationId, Guid transactionId, SignDataRequestBag signDataRequestBag, bool local)
    {
        if (local)
        {
            _localTransactions.TryAdd(transactionId, transactionId);
        }
        SubmitBag(sessionId, invocationId, transactionId, signDataRequestBag);
    }

	/// <summary>
	/// Addresses the transaction to a signer user name instead of a session. It applies the same
	/// NonRepudiation swap and restore as the session overload, with the same effects if the POST
	/// throws. This overload never consults _localTransactions, so a failed submit always goes to
	/// the public handler.
	/// </summary>
	public override void SubmitBag(string signerUserName, Guid invocationId, Guid transactionId, SignDataRequestBag signDataRequestBag)
	{
		if (signDataRequestBag.RequestOptions.SignatureOptions.CertificateFilter.CertificateKeyUsageFilter == CertificateKeyUsageFilter.NonRepudiation)
		{
			signDataRequestBag.RequestOptions.SignatureOptions.CertificateFilter.CertificateKeyUsageFilter = CertificateKeyUsageFilter.ClientAuthentication;
			signDataRequestBag.RequestOptions.SignatureOptions.PropertyBag.Add("nonrepudiation", "true");
		}

		string jsonString = SignDataRequestBagExtension.Serialize(signerUserName, transactionId, signDataRequestBag);
        HttpResponseMessage response = _restClient.PostAsync($"{_restUrl}/v1/transactions",
            new StringContent(jsonString, Encoding.UTF8, "application/json")).Result;
        var content = response.Content.ReadAsStringAsync().Result;

		if (signDataRequestBag.RequestOptions.SignatureOptions.PropertyBag.ContainsKey("nonrepudiation") && 
			signDataRequestBag.RequestOptions.SignatureOptions.PropertyBag["nonrepudiation"] == "true")
		{
			signDataRequestBag.RequestOptions.SignatureOptions.PropertyBag.Remove("nonrepudiation");
			signDataRequestBag.RequestOptions.SignatureOptions.CertificateFilter.CertificateKeyUsageFilter = CertificateKeyUsageFilter.NonRepudiation;
		}

		if (!response.IsSuccessStatusCode)
        {	
			_logger.LogError($"SubitBag ({invocationId}|{signerUserName}|{transactionId}) ResponseContent: {content}");
			// No session is known for a user-name submit, so Guid.Empty is passed as the session
			// id.
			HandleTransactionCancelled(Guid.Empty, transactionId, TransactionCancelledReason.Error);
			return;
        }
        JsonSerializer.Deserialize<Dictionary<string, Guid>>(content, _jsonSerializerOptions);
    }

    public override void InitializeCaches(Guid invocationId)
    {
        throw new NotImplementedException("Not Implemented");
    }

    /// <summary>
    /// Posts only the signature. The nonce argument is not sent; on success it is handed to
    /// HandleSessionSigned together with the local UTC time, not a time from the gateway.
    /// </summary>
    public override void SubmitSignedNonce(Guid sessionId, Guid invocationId, string signature, string nonce)
    {
        // Serialized without _jsonSerializerOptions, so the property name is written as Signature
        // with a capital S.
        var body = new
        {
            Signature = signature
        };

        string jsonString = JsonSerializer.Serialize(body);
        HttpResponseMessage response = _restClient.PostAsync($"{_restUrl}/v1/sessions/{sessionId}/nonce",
            new StringContent(jsonString, Encoding.UTF8, "application/json")).Result;
        var content = response.Content.ReadAsStringAsync().Result;
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError($"SubmitSignedNonce ({sessionId}) ResponseContent: {content}");
            // Any non-success status ends the open with Error through HandleSessionOpenCancelled.
            HandleSessionOpenCancelled(sessionId, invocationId, SessionOpenCancelledReason.Error);
            return;
        }
        HandleSessionSigned(sessionId, invocationId, nonce, DateTime.UtcNow);
    }

    /// <summary>
    /// Fetches the same session resource as RetrieveSecureElement and builds the same
    /// SecureElement, but reports to HandleSessionRetrieved, and every non-success status becomes
    /// UnknownOrClosedSession. There is no empty-id check, so Guid.Empty is sent to the gateway
    /// like any other id.
    /// </summary>
    public override void RetrieveSession(Guid sessionId, Guid invocationId)
    {
        HttpResponseMessage response = _restClient.GetAsync($"{_restUrl}/v1/sessions/{sessionId}").Result;
        var content = response.Content.ReadAsStringAsync().Result;
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError($"RetrieveSession ({sessionId}) ResponseContent: {content}");
            HandleRetrieveSessionCancelled(sessionId, invocationId, SessionRetrieveCancelledReason.UnknownOrClosedSession);
            return;
        }
        var sessionOpenedResponse = JsonSerializer.Deserialize<SessionOpenedResponse>(content, _jsonSerializerOptions);

        var signerCertificates = new List<Certificate>();
        foreach (SignerClientCertificate certificate in sessionOpenedResponse.SignerClientCertificates)
            signerCertificates.Add(
                new Certificate(certificate.RawData, certificate.KeyUsage)
            );

        var signerAttributes = new List<Attribute>();
        foreach (global::Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Session.SignerAttribute attribute in sessionOpenedResponse?.SignerAttributes)
        {
            var newAttribute = new Attribute()
            {
                Content = attribute.Content,
                URA = attribute.DomainURA,
                Type = attribute.CertificateType
            };
            foreach (var attr in attribute.Values)
                newAttribute.Values.Add(attr.Key, attr.Value);
            signerAttributes.Add(newAttribute);
        }

        var meta = new Dictionary<string, string>();
        if (sessionOpenedResponse?.MetaData != null)
            foreach (var keyValuePair in sessionOpenedResponse?.MetaData)
                meta.Add(keyValuePair.Key, keyValuePair.Value);
        var secureElement = new SecureElement(meta, signerCertificates, signerAttributes);

        HandleSessionRetrieved(sessionId, invocationId, secureElement);
    }

    public override bool CanExecute
    {
        // Returns true with no check of any state.
        get { return true; }
    }

    public override ExecutionMode ExecutionMode
    {
        get { return ExecutionMode.SingleThreaded; }
    }

    #region No longer necessary

    public void AcceptSession(Guid sessionId, Guid invocationId)
    {
        throw new NotImplementedException();
    }

    public void CancelOpenSession(Guid sessionId, Guid invocationId, SessionOpenCancelledReason reason)
    {
        throw new NotImplementedException();
    }

    public void RetrieveNonceInformation(Guid invocationId, string nonce, SecureElement secureElement)
    {
        throw new NotImplementedException();
    }

    public void SubmitSignedBag(Guid sessionId, Guid invocationId, Guid transactionId, SignedDataBag signedDataBag)
    {
        throw new NotImplementedException();
    }

    public void UnregisterConnection(Guid invocationId)
    {
        throw new NotImplementedException();
    }

    public event NonceInformationRetrievedEventHandler NonceInformationRetrieved;

    public event TransactionSubmittedEventHandler TransactionSubmitted;

    #endregion No longer necessary

    /// <summary>
    /// Lists the entries of a session as id and instant pairs. The body must be a JSON array of
    /// objects with id and instant properties; an array of two elements gives a dictionary of two
    /// entries. A failure status is only logged and no handler is called.
    /// </summary>
    public override void FetchDataEntries(Guid sessionId, Guid invocationId)
    {
        HttpResponseMessage response = _restClient.GetAsync($"{_restUrl}/v1/sessions/{sessionId}/entries").Result;
        var content = response.Content.ReadAsStringAsync().Result;
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError($"FetchDataEntries ({sessionId}) ResponseContent: {content}");
            return;
        }
        var jsonResponse = new Dictionary<Guid, DateTime>();

        // Parse the JSON data into a JsonDocument
        JsonElement jsonDocument = JsonDocument.Parse(content).RootElement;

        // Iterate over the data points (arrays)
        foreach (JsonElement dataPoint in jsonDocument.EnumerateArray())
        {
            // GetProperty throws KeyNotFoundException when a property is missing, and GetGuid
            // throws FormatException for a malformed id, either of which ends the call before any
            // handler runs.
            var id = dataPoint.GetProperty("id").GetGuid();
            var instant = dataPoint.GetProperty("instant").GetDateTime();
            // Dictionary.Add throws ArgumentException if the array repeats an id.
            jsonResponse.Add(id, instant);
        }
        HandleDataEntriesRetrieved(sessionId, invocationId, jsonResponse);
    }

    /// <summary>
    /// Loads one entry by its id; the session id is not part of the URL and is used only for
    /// logging and the handler call. A failure status is logged with its code and no handler runs.
    /// </summary>
    public override void FetchDataEntry(Guid sessionId, Guid invocationId, Guid dataEntryId)
    {
        HttpResponseMessage response = _restClient.GetAsync($"{_restUrl}/v1/entries/{dataEntryId}").Result;
        var content = response.Content.ReadAsStringAsync().Result;
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError($"FetchDataEntry({sessionId}) Response: {response.StatusCode}, ResponseContent: {content}");
            return;
        }

        // DataEntry here is the SDK type named by the alias at the top, read with the base
        // serializer options.
        var dataEntry = JsonSerializer.Deserialize<DataEntry>(content, _jsonSerializerOptions);

        HandleDataEntryRetrieved(sessionId, invocationId, dataEntryId, dataEntry);
    }

    /// <summary>
    /// Makes the same GET as the session overload, but the result goes to HandleDataEntryFetched
    /// with only the invocation id and no session id.
    /// </summary>
    public override void FetchDataEntry(Guid invocationId, Guid dataEntryId)
    {
        HttpResponseMessage response = _restClient.GetAsync($"{_restUrl}/v1/entries/{dataEntryId}").Result;
        var content = response.Content.ReadAsStringAsync().Result;
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError($"FetchDataEntry, Response: {response.StatusCode}, ResponseContent: {content}");
            return;
        }

        var dataEntry = JsonSerializer.Deserialize<DataEntry>(content, _jsonSerializerOptions);

        HandleDataEntryFetched(invocationId, dataEntry);
    }

    public override void CheckPin(Guid sessionId, Guid invocationId, SecureString pin)
    {
        throw new NotImplementedException();
    }
  }
}

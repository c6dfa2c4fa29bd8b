/*
 * Connects an SDK proxy to a REST gateway. The constructor builds one HttpClientHandler carrying
 * the client certificate and shares it between an SSE event client and an HttpClient that stamps
 * client-id and group-id headers on every request. Events pushed over SSE go to
 * HandleEventResponse, which hands them to the subclass's ProcessEventResponse and then
 * acknowledges them with a REST POST. Start opens the event stream, and Stop posts a disconnect,
 * marks the proxy stopped and disposes both clients; nothing here recreates them. A
 * server-certificate callback checks the host name and validator warnings and caches the
 * certificate, which ProvideDiagnose later reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using Nl.Lanmero.Cid.Client.Sdk.Core;
using Nl.Lanmero.Cid.Client.Sdk.Core.Caching;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;
using Nl.Lanmero.Cid.Client.Sdk.Core.Provider;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;
using Nl.Lanmero.Cid.Client.Sdk.Core.Validators;
using Nl.Lanmero.Cid.Client.Sdk.Options;
using Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Event;
using Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Helper;
using Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Sessions;
using Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Transaction;
using CertificateWarning = Nl.Lanmero.Cid.Client.Sdk.CertificateWarning;

namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest
{
    internal abstract class WebServiceProxyBase : ServiceProxyBase
    {
        #region constructor / destructor

        /// <summary>
        /// Initializes a new instance of the <see cref="WebServiceProxyBase"/> class.
        /// </summary>
        /// <param name="restUrl">The rest URL.</param>
        /// <param name="clientCertificate">The client certificate.</param>
        /// <param name="loggerInterface">The logger interface.</param>
        /// <param name="applicationName">Name of the application.</param>
        /// <param name="enableCsp">if set to <c>true</c> CSP will be enabled</param>
        /// <param name="certificateValidator">The certificate validator.</param>
        /// <param name="chainCache">The chain cache.</param>
        /// <param name="revocationValidationType">Type of the revocation validation.</param>
        /// <param name="groupId">The groupId.</param>
        public WebServiceProxyBase(
            string restUrl,
            X509Certificate2 clientCertificate,
            ILogger loggerInterface,
            string applicationName,
            bool enableCsp,
            ICertificateValidator certificateValidator,
            IChainCache chainCache,
            RevocationValidationType revocationValidationType,
            Guid groupId
        )
        {
            // The instance id appears only in the construction log and in diagnostics, separate
            // from the client id sent to the server.
            _instanceId = Guid.NewGuid();
            // With CSP enabled, the clientCertificate argument is ignored and
            // CspBinding.Certificate is used for TLS client authentication instead.
            _clientCertificate = enableCsp ? CspBinding.Certificate : clientCertificate;
            _certificateValidator = certificateValidator;
            // Throws UriFormatException for a relative or malformed restUrl, before any client is
            // created.
            _restUrl = new Uri(restUrl);
            _logger = loggerInterface;

            _applicationName = applicationName;
            _certificateValidator = certificateValidator;
            _chainCache = chainCache;
            _revocationValidationType = revocationValidationType;
            _enableCsp = enableCsp;

            _clientId = Guid.NewGuid();
            // An empty groupId puts this client in a group of its own: the group id then equals
            // the new client id.
            _groupId = groupId == Guid.Empty ? _clientId : groupId;

            _logger.LogVerbose($"Constructing connection: host:{_restUrl},instanceId:{_instanceId},clientId:{_clientId},groupId:{_groupId}.)");

            // Case-insensitive property names and enums as strings; subclasses reach these options
            // through the protected field.
            _jsonSerializerOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            _jsonSerializerOptions.Converters.Add(new JsonStringEnumConverter());

            // One handler is shared by the SSE client and the REST HttpClient, so both present the
            // same client certificate.
            var handler = new HttpClientHandler();
            // Without a certificate, none is offered during the TLS handshake.
            if (_clientCertificate != null)
                handler.ClientCertificates.Add(_clientCertificate);
            // The SSE client gets the raw restUrl string for its connect and heartbeat endpoints,
            // plus the client and group ids.
            _sseClient = new SSEClient(handler, $"{restUrl}/v1/events/connect", $"{restUrl}/v1/events/heartbeat", _clientId, _groupId, _logger);
            // Every event the SSE client raises is routed through HandleEventResponse.
            _sseClient.OnEventResponseReceived += HandleEventResponse;
            _restClient = new HttpClient(handler);
            // These headers go on every call made through _restClient, including acknowledge and
            // disconnect.
            _restClient.DefaultRequestHeaders.Add("client-id", _clientId.ToString());
            _restClient.DefaultRequestHeaders.Add("group-id", _groupId.ToString());
        }

        /// <summary>
        /// Acknowledges only after ProcessEventResponse returns normally. If processing or the
        /// acknowledge POST throws, the error is logged and swallowed, so a failed event stays
        /// unacknowledged and the exception never reaches the SSE client.
        /// </summary>
        private void HandleEventResponse(EventResponse eventResponse)
        {
            // Process the event and if successful acknowlodge
            try
            {
                ProcessEventResponse(eventResponse);

                AcknowledgeEvent(eventResponse.MessageId);
            }
            catch (Exception e)
            {
                _logger.LogError(e.ToString());
                // Do not rethrow, let the caller handle this.
            }
        }

        /// <summary>
        /// Acknowledges the event.
        /// </summary>
        /// <param name="messageId">The message id.</param>
        protected void AcknowledgeEvent(Guid messageId)
        {
            // An empty message id is skipped, so such events are never acknowledged.
            if (messageId != Guid.Empty)
            {
                // Blocks the calling thread until the POST completes; a non-success status throws
                // HttpRequestException, which HandleEventResponse then logs.
                _restClient.PostAsync($"{_restUrl}/v1/events/{messageId}/acknowledge", null).GetAwaiter()
                    .GetResult().EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// Takes the text before the first comma, then its last dot-separated segment, and parses
        /// that as an EventResponseType; for "A.B.Finished, Lib" the name tried is "Finished". The
        /// parse is case-sensitive, and an unknown name throws InvalidCastException.
        /// </summary>
        protected EventResponseType ParseEnum(EventResponse eventResponse)
        {
            if (!Enum.TryParse(eventResponse.ResponseType.Split(new[] {','})[0].Split(new[] {'.'}).Last(),
                out EventResponseType responseType))
                throw new InvalidCastException("Could not convert EventResponseType");

            return responseType;
        }

        #region certificates

        /// <summary>
        /// Raises the <see cref="E:ServerCertificateValdationCallback"/> event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="certificate">The certificate.</param>
        /// <param name="chain">The chain.</param>
        /// <param name="sslPolicyErrors">The SSL policy errors.</param>
        /// <returns></returns>
        private bool OnServerCertificateValdationCallback(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            // Falls back to the configured REST host unless the sender is a WebRequest or a host
            // string.
            var host = _restUrl.Host;

            switch (sender)
            {
                case WebRequest webRequest:
                    host = webRequest.RequestUri.Host;
                    break;
                case string s:
                    host = s;
                    break;
            }

            if (string.IsNullOrEmpty(host))
                return false;

            // Handle the case when the host in URL contains port information.
            // Because Certificate host name will not contain port information in such case.
            if (host.Contains(":"))
                host = host.Split(new[] {':'})[0];

            // Lowercased so that the comparison with the lowercased certificate name below ignores
            // case.
            host = host.ToLower();
            // Cache the (HTTPS) server certificate for later.

            _serverCertificate = new X509Certificate2(certificate);
            // The certificate is cached before any name check, so ProvideDiagnose shows the last
            // certificate seen even when it is then rejected; its chain is registered only if the
            // cache has none for it yet.
            if (!_chainCache.ContainsChainFor(_serverCertificate)) _chainCache.RegisterChainFor(_serverCertificate, chain);

            // Reads the subject's DNS name (false means not the issuer); a certificate without one
            // is rejected below.
            var nameInfo = _serverCertificate.GetNameInfo(X509NameType.DnsName, false);

            if (nameInfo == null)
                return false;

            nameInfo = nameInfo.ToLower().Replace("www.", "");

            // Accepts an exact match or any subdomain: host "a.x.y" matches name "x.y", but "ax.y"
            // does not, because the suffix must start with a dot.
            if (host != nameInfo && !host.EndsWith("." + nameInfo, StringComparison.Ordinal))
                return false;

            // The warnings are kept for ProvideDiagnose as well as used for the verdict.
            _serverCertificateWarnings = _certificateValidator.Validate(_serverCertificate);

            return AggregateServerCertificateWarnings(_serverCertificateWarnings);
        }

        /// <summary>
        /// Returns true for an empty list. Any time-validity, Invalid, Revoked or NotTrusted
        /// warning fails, RevocationNotChecked fails only under the condition below, and warnings
        /// not named in the switch are ignored. Evaluation stops at the first failure: with
        /// revocation Disabled, [RevocationNotChecked, Revoked] passes the first entry and fails on
        /// the second.
        /// </summary>
        public bool AggregateServerCertificateWarnings(List<CertificateWarning> certificateWarnings)
        {
            var hasPassedAll = true;
            foreach (var result in certificateWarnings)
            {
                switch (result)
                {
                    case CertificateWarning.AfterValidTimeSpan:
                        hasPassedAll = false;
                        break;
                    case CertificateWarning.BeforeValidTimeSpan:
                        hasPassedAll = false;
                        break;
                    case CertificateWarning.Invalid:
                        hasPassedAll = false;
                        break;
                    case CertificateWarning.Revoked:
                        hasPassedAll = false;
                        break;
                    case CertificateWarning.RevocationNotChecked:
                        // An unchecked revocation fails unless revocation validation is Disabled or
                        // the host is the named acceptance host.
                        if (_revocationValidationType !=
                            RevocationValidationType.Disabled && _restUrl.Host.ToLowerInvariant() != "acceptance.signing-host.example")
                        {
                            hasPassedAll = false;
                        }

                        break;
                    case CertificateWarning.NotTrusted:
                        hasPassedAll = false;
                        break;
                }


                // Exit fast out of the loop when a fail-fast situation is found.
                if (!hasPassedAll)
                    break;
            }

            return hasPassedAll;
        }

        #endregion

        #endregion

        #region members

        #region private members
        /// <summary>
        /// Generated per instance and used as the client-id header, as the SSE client's identity
        /// and in the diagnostics key.
        /// </summary>
        internal Guid _clientId { get; }
        /// <summary>
        /// Either the caller's group id or, when that was empty, the same value as _clientId.
        /// </summary>
        internal Guid _groupId { get; }

        private Guid _instanceId { get; }

        private IChainCache _chainCache;

        private RevocationValidationType _revocationValidationType;
        internal Uri _restUrl { get; }
        internal HttpClient _restClient { get; }

        internal string _applicationName { get; }

        private ICertificateValidator _certificateValidator;
        /// <summary>
        /// Null until the server-certificate callback has run; ProvideDiagnose reports it only
        /// together with a cached server certificate.
        /// </summary>
        private List<CertificateWarning> _serverCertificateWarnings;

        /// <summary>
        /// May be null; the constructor and ProvideDiagnose check for that before using it.
        /// </summary>
        private X509Certificate2 _clientCertificate;
        private readonly bool _enableCsp;
        private bool _hasConnection;
        /// <summary>
        /// Guards Stop so that the disconnect and disposal run once; Start resets it.
        /// </summary>
        internal bool _stopped { get; set; }

        /// <summary>
        /// The last server certificate seen by the validation callback, kept for diagnostics.
        /// </summary>
        private X509Certificate2 _serverCertificate;

        private SSEClient _sseClient;

        #endregion

        #region protected members
        internal ILogger _logger { get; }

        protected JsonSerializerOptions _jsonSerializerOptions;

        #endregion

        #endregion

        #region Abstract methods
        /// <summary>
        /// Subclasses interpret each event here; throwing prevents that event's acknowledgement.
        /// </summary>
        public abstract void ProcessEventResponse(EventResponse eventResponse);


        #endregion

        #region Implementation of ServiceProxyBase

        /// <summary>
        /// Starts this proxy.
        /// </summary>
        /// <param name="invocationId">Every invokation must have a unique id.</param>
        public override void Start(Guid invocationId)
        {
            _stopped = false; // Set true when calling stop, to prevent multiple calls.
            _sseClient.Start();
        }

        /// <summary>
        /// Stops this proxy.
        /// </summary>
        public override void Stop()
        {
            // A second Stop only logs and returns, so the clients are not disposed twice.
            if (_stopped)
            {
                _logger.LogVerbose("Proxy allready stopped.");
                return;
            }

            _logger.LogVerbose("Stop called.");

            try
            {
                // .Result blocks until the disconnect POST finishes; connection errors surface as
                // exceptions caught below, while a non-success status is only logged.
                var response = _restClient.PostAsync($"{_restUrl}/v1/sessions/disconnect", null).Result;

                if (response.IsSuccessStatusCode)
                    _logger.LogVerbose("Stop,disconnect called with success.");
                else
                    _logger.LogVerbose("Stop,disconnect called with failure." + response.StatusCode + " " + response.Content);
            }
            catch (Exception exc)
            {
                _logger.LogError("Stop failed, disconnect failed.", exc);
            }
            finally
            {
                // Set in finally so that a failed disconnect still counts as stopped and is not
                // retried on the next Stop.
                _stopped = true;
            }

            // HttpClient built with a handler disposes that shared handler by default; the SSE
            // client is disposed right after.
            _restClient.Dispose();
            _sseClient.Dispose();
        }

        #endregion

        /// <summary>
        /// Provides key-value pairs of diagnostic values.
        /// </summary>
        /// <param name="dictionary"></param>
        public override void ProvideDiagnose(Dictionary<string, object> dictionary)
        {
            // Throws ArgumentException if the dictionary already holds this proxy's "Server
            // {clientId}" key, for example when it is called twice with the same dictionary.
            var serverLevel = new Dictionary<string, object>();
            // Keyed by client id, so several proxies can report into one dictionary.
            dictionary.Add($"Server {_clientId}", serverLevel);

            serverLevel.Add("InstanceId", _instanceId.ToString());
            serverLevel.Add("ClientId", _clientId.ToString());
            serverLevel.Add("GroupId", _groupId.ToString());

            serverLevel.Add("HostConnected", _hasConnection);

            var serverUrl = new Dictionary<string, object>();
            serverLevel.Add("Host", serverUrl);

            serverUrl.Add("HostAddress", _restUrl.OriginalString);
            try
            {
                // A DNS failure is caught and recorded as HostFound false, with no HostIPAddresses
                // entry.
                var addresses = Dns.GetHostAddresses(_restUrl.Host);
                serverUrl.Add("HostFound", addresses.Length > 0);
                serverUrl.Add("HostIPAddresses", addresses);
            }
            catch
            {
                serverUrl.Add("HostFound", false);
            }

            // Present only once the certificate callback has captured a server certificate.
            if (_serverCertificate != null)
            {
                var serverCertificate = new Dictionary<string, object>();
                serverLevel.Add("ServerCertificate", serverCertificate);

                serverCertificate.Add("ServerCertificateSubjectName", _serverCertificate.Subject);
                serverCertificate.Add("ServerCertificateIssuer", _serverCertificate.Issuer);
                serverCertificate.Add("ServerCertificateWarnings", _serverCertificateWarnings);
            }

            if (_clientCertificate != null)
            {
                var clientCertificate = new Dictionary<string, object>();
                serverLevel.Add("ClientCertificate", clientCertificate);

                clientCertificate.Add("ClientCertificateFound", true);
                clientCertificate.Add("ClientCertificateSubjectName", _clientCertificate.Subject);
                clientCertificate.Add("ClientCertificateIssuer", _clientCertificate.Issuer);
                // The client certificate is validated afresh on every diagnose call, not taken
                // from a cache.
                clientCertificate.Add("ClientCertificateWarnings", _certificateValidator.Validate(_clientCertificate));
            }
        }
    }
}

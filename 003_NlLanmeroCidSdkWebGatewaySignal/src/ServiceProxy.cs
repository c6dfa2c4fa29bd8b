/*
 * Connects this client to the server's "ApplicationHub" over a SignalR hub connection and relays
 * signing-session traffic in both directions. Outgoing requests become hub invocations that block
 * for up to TTTL, and the answers arrive later as hub messages that ConstructHubProxy routes to
 * base-class handlers or to this class's own events. A one-second timer reads flags that the
 * Closed event, critical traces, the hub's "Reconnect" message and a 90-second alive timeout set:
 * it either restarts the current connection or Reset builds a new one and swaps it into
 * _hubConnection and _hubProxy. Server certificates are checked during the TLS handshake by host
 * name and by the certificate validator. Start must be called before any invocation; once Stop
 * sets _stopped, no path reconnects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Http;
using CertificateWarning = Nl.Lanmero.Cid.Client.Sdk.CertificateWarning;
using Nl.Lanmero.Cid.Client.Sdk.Core;
using Nl.Lanmero.Cid.Client.Sdk.Core.Caching;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;
using Nl.Lanmero.Cid.Client.Sdk.Core.Provider;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;
using Nl.Lanmero.Cid.Client.Sdk.Core.Validators;
using Nl.Lanmero.Cid.Client.Sdk.Options;
using Timer = System.Timers.Timer;

namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Signal
{
    internal sealed class ServiceProxy : ServiceProxyBase, IResponseService, IExecutionInfo
    {
        /// <summary>
        /// In CSP mode the certificate comes from CspBinding and the constructor argument is
        /// ignored; when it is null, no client certificate is added to the connection and
        /// OpenDetachedSession cannot build its application data.
        /// </summary>
        private readonly X509Certificate2 _clientCertificate;
        private IHubProxy _hubProxy;
        private HubConnection _hubConnection;
        private readonly ILogger _logger;
        private readonly Uri _uri;
        private readonly string _applicationName;
        private readonly RNGCryptoServiceProvider _randomCryptoServiceProvider;
        private readonly bool _enableCsp;
        /// <summary>
        /// Set once by Stop, and checked by Start, Connect, Reset, the Closed handler and the
        /// monitor so that nothing reconnects after shutdown.
        /// </summary>
        private bool _stopped;
        private readonly ICertificateValidator _certificateValidator;
        private readonly IChainCache _chainCache;
        private readonly RevocationValidationType _revocationValidationType;
        /// <summary>
        /// Fixed for the lifetime of the proxy and sent with every connection, while _instanceId
        /// changes each time a connection is constructed.
        /// </summary>
        private readonly Guid _clientId;
        private readonly Guid _groupId;
        private Guid _instanceId;
        /// <summary>
        /// Polls the reset and reconnect flags once per second so that recovery runs on the timer
        /// thread rather than inside SignalR event callbacks.
        /// </summary>
        private readonly Timer _monitor;
        /// <summary>
        /// Set by Reconnect and consumed by the monitor, which then calls Connect on the current
        /// connection.
        /// </summary>
        private bool _reconnectIssued;
        private readonly object _reconnectSyncRoot = new object();
        /// <summary>
        /// Set by critical traces, the hub's "Reconnect" message and the alive timeout; the monitor
        /// consumes it by rebuilding the connection through Reset.
        /// </summary>
        private bool _resetIssued;
        /// <summary>
        /// Timeout in milliseconds (30 s) for every hub invocation below. The Wait result is not
        /// checked, so on a timeout the call simply returns without a server answer; only
        /// UnregisterConnection counts a timeout as a failure.
        /// </summary>
        private const int TTTL = 30000;
        /// <summary>
        /// Holds the last certificate seen by the validation callback, so ProvideDiagnose reports
        /// the server of the most recent handshake.
        /// </summary>
        private X509Certificate2 _serverCertificate;
        private List<CertificateWarning> _serverCertificateWarnings;
        /// <summary>
        /// Refreshed by every alive trace and read by the monitor to detect a connection that has
        /// gone silent.
        /// </summary>
        private DateTime _aliveReceived = DateTime.MaxValue;

        private DateTime LastTimeConnected { get; set; }

        private DateTime LastTimeReconnected { get; set; }

        private DateTime LastTimeDisconnected { get; set; }

        /// <summary>
        /// Null until the first connection error; after that it holds at most the ten most recent
        /// errors with their UTC times.
        /// </summary>
        private List<Tuple<DateTime, Exception>> LastHttpExceptions { get; set; }

        /// <summary>
        /// Builds the connection and hub proxy but does not start them; Start does that. When
        /// groupId is Guid.Empty the group id falls back to the newly generated client id, so a
        /// proxy with no group forms a group of its own.
        /// </summary>
        public ServiceProxy(string url, X509Certificate2 clientCertificate, ILogger logger, string applicationName, bool enableCsp, ICertificateValidator certificateValidator, IChainCache chainCache, RevocationValidationType revocationValidationType, Guid groupId)
        {
            _uri = new Uri(url);
            _clientCertificate = enableCsp ? CspBinding.Certificate : clientCertificate;
            _certificateValidator = certificateValidator;
            _chainCache = chainCache;
            _revocationValidationType = revocationValidationType;
            _logger = logger;
            _applicationName = applicationName;
            _enableCsp = enableCsp;
            _stopped = false;
            _clientId = Guid.NewGuid();
            _groupId = groupId == Guid.Empty ? _clientId : groupId;

            // Must come before ConstructHubProxy, which takes the connection, and it also assigns
            // the first _instanceId.
            _hubConnection = ConstructHubConnection();

            _hubProxy = ConstructHubProxy(_hubConnection);
            
            _randomCryptoServiceProvider = new RNGCryptoServiceProvider();

            //create and attach connetion change handler.
            _monitor = new Timer
            {
                AutoReset = true,
                Interval = 1000,
                Enabled = true
            };

            // The timer is already enabled, so its first tick can arrive about one second after
            // construction, even before Start has been called.
            _monitor.Elapsed += _monitor_Elapsed;
        }

        /// <summary>
        /// Registers a handler for every message the hub can send. The SignalR client only allows
        /// hub proxies to be created on a disconnected connection, so Reset builds a new proxy for
        /// each new connection.
        /// </summary>
        private IHubProxy ConstructHubProxy(HubConnection hubConnection)
        {
            //Attach to the server handler.
            IHubProxy hubProxy = hubConnection.CreateHubProxy("ApplicationHub");

            //Attach to all events which may be fired by the matching HUB.
            hubProxy.On<Guid, Guid, string, DateTime>("SessionInitialized", HandleSessionInitialized);
            // Handlers named Internal* first register the certificate chains that arrive with the
            // message and then forward it; the others go straight to the base handlers.
            hubProxy.On<Guid, Guid, string, DateTime>("SessionSigned", HandleSessionSigned);
            // Session-opened messages are finished on the thread pool, while fetched sessions are
            // handled on the receiving thread.
            hubProxy.On<Guid, Guid, SecureElement, List<string>>("SessionOpened", InternalHandleSessionOpened);
            hubProxy.On<Guid, Guid, SecureElement, List<string>>("SessionFetched", InternalHandleSessionRetrieved);
            hubProxy.On<Guid, Guid, SessionClosedReason>("SessionClosed", HandleSessionClosed);
            hubProxy.On<Guid, Guid, SessionOpenCancelledReason>("SessionOpenCancelled", HandleSessionCancelled);
            hubProxy.On<Guid, Guid, SessionRetrieveCancelledReason>("FetchSessionCancelled", HandleRetrieveSessionCancelled);
            hubProxy.On<Guid, Guid, NonceInformation, List<string>>("NonceInformationFetched", InternalHandleNonceInformationRetrieved);
            hubProxy.On<Guid, Guid, SecureElement>("SecureElementRetrieved", HandleSecureElementRetrieved);
            hubProxy.On<Guid, Guid, SecureElementRetrieveCancelledReason>("SecureElementRetrieveCancelled", HandleSecureElementRetrieveCancelled);
            hubProxy.On<Guid, Guid, Guid, SignDataRequestBag>("TransactionSubmitted", InternalHandleTransactionSubmitted);
            hubProxy.On<Guid, Guid, Guid, SignedDataBag>("TransactionFinished", HandleTransactionFinished);
            hubProxy.On<Guid, Guid, TransactionCancelledReason>("TransactionCancelled", HandleTransactionCancelled);
            // A server-sent "Reconnect" does not restart the existing connection; it flags a full
            // rebuild through Reset on the next monitor tick.
            hubProxy.On("Reconnect", _hubConnection_Reconnect);

            return hubProxy;
        }

        /// <summary>
        /// Each call generates a new instance id, so a connection rebuilt by Reset can be told
        /// apart from the old one while the client and group ids stay the same. The ids travel as
        /// query-string values of the connection.
        /// </summary>
        private HubConnection ConstructHubConnection()
        {
            // Create a new connection so we can attach all the event handlers

            _instanceId = Guid.NewGuid();

            _logger.LogVerbose(
                $"Constructing connection: instanceId:{_instanceId.ToString()},clientId:{_clientId.ToString()},groupId:{_groupId.ToString()}.)");
            
            HubConnection hubConnection = new HubConnection(_uri.OriginalString,
                new Dictionary<string, string>
                {
                    {"agentName", _enableCsp ? "APP-DESKTOP-NET" : "SDK-NET"},
                    {"agentVersion", Assembly.GetExecutingAssembly().GetName().Version.ToString()},
                    {"instanceId", _instanceId.ToString()},
                    {"clientId", _clientId.ToString()},
                    {"groupId", _groupId.ToString()}
                });

            // The client certificate, when there is one, is presented on every connection,
            // including the ones rebuilt by Reset.
            if (_clientCertificate != null)
            {
                hubConnection.AddClientCertificate(_clientCertificate);
            }
            // Full tracing is needed because the trace listener's CriticalReceived and
            // AliveReceived events drive the reset flag and the alive timestamp.
            hubConnection.TraceLevel = TraceLevels.All;
            TraceListener traceListener =  new TraceListener(_logger);
            traceListener.CriticalReceived += traceListener_CriticalReceived;
            traceListener.AliveReceived += TraceListener_AliveReceived;
            hubConnection.TraceWriter = traceListener;
            // Closed flags a reconnect, Reconnected records the time and Error feeds the bounded
            // error history.
            hubConnection.Closed += _hubConnection_Closed;
            hubConnection.Reconnected += _hubConnection_Reconnected;
            hubConnection.Error += HubConnection_Error;
            
            return hubConnection;
        }

        /// <summary>
        /// Keeps a rolling window of errors. For example, the eleventh error makes the count 11, so
        /// RemoveRange(0, 1) drops the oldest and ten remain.
        /// </summary>
        private void HubConnection_Error(Exception exception)
        {
            if (LastHttpExceptions == null)
            {
                LastHttpExceptions = new List<Tuple<DateTime, Exception>>{ new Tuple<DateTime,Exception>(DateTime.UtcNow, exception) };
                return;
            }

            LastHttpExceptions.Add(new Tuple<DateTime, Exception>(DateTime.UtcNow, exception));

            if (LastHttpExceptions.Count > 10)
            {
                LastHttpExceptions.RemoveRange(0, LastHttpExceptions.Count - 10);
            }
        }

        private void _hubConnection_Reconnected()
        {
            LastTimeReconnected = DateTime.UtcNow;
        }

        private void TraceListener_AliveReceived()
        {
            _aliveReceived = DateTime.UtcNow;
        }

        /// <summary>
        /// Each teardown step has its own try block, so a failure while stopping still lets the
        /// handler removal and Dispose run.
        /// </summary>
        private void DestructHubConnection(HubConnection hubConnection)
        {
            if (hubConnection == null)
                return;

            try
            {
                hubConnection?.Stop();
            }
            catch
            {
                // ignored
            }

            try
            {
                hubConnection.Closed -= _hubConnection_Closed;
            }
            catch
            {
                // ignored
            }

            try
            {
                hubConnection?.Dispose();
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// The timer disables itself while it runs, so a Reset that takes longer than the
        /// one-second interval is not entered again by the next tick. The branches are ordered: a
        /// reset wins over a reconnect, and the alive check runs only when neither flag is set.
        /// </summary>
        private void _monitor_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                _monitor.Enabled = false;

                if (!_stopped && _resetIssued)
                {
                    // Reset connects the new connection itself, so a pending reconnect request is
                    // cleared with it.
                    _reconnectIssued = false;
                    _resetIssued = false;
                    Reset();
                }
                else if (!_stopped && _reconnectIssued)
                {
                    _reconnectIssued = false;
                    LastTimeReconnected = DateTime.UtcNow;
                    // Connect does nothing unless the current connection is Disconnected, so this
                    // call cannot disturb a connection that is still connecting.
                    Connect(Guid.Empty);
                }
                else if (!_stopped && DateTime.UtcNow > _aliveReceived.AddMilliseconds(3 * 30000))
                {
                    _aliveReceived = DateTime.UtcNow;
                    _resetIssued = true;
                }
            }
            catch
            {
                // ignored
            }
            finally
            {
                // Once Stop has run, the timer stays off.
                if (!_stopped)
                    _monitor.Enabled = true;
            }
        }

        /// <summary>
        /// A critical trace from the listener only sets the flag, and the monitor performs the
        /// rebuild.
        /// </summary>
        void traceListener_CriticalReceived()
        {
            _logger.LogVerbose("Critical received, issue reset.)");
            _resetIssued = true;
        }

        /// <summary>
        /// Adds one nested dictionary under the key "Server {clientId}". Dictionary.Add throws if
        /// the same target dictionary is passed twice. A failed DNS lookup is recorded as HostFound
        /// = false, and latency is measured only while the connection is Connected.
        /// </summary>
        public override void ProvideDiagnose(Dictionary<string, object> dictionary)
        {
            Dictionary<string, object> dctn = new Dictionary<string, object>();
            dictionary.Add($"Server {_clientId}", dctn);
            dctn.Add("InstanceId", _instanceId.ToString());
            dctn.Add("ClientId", _clientId.ToString());
            dctn.Add("GroupId", _groupId.ToString());
            dctn.Add("HostConnected", _hubConnection.State == ConnectionState.Connected);
            
            Dictionary<string, object> host = new Dictionary<string, object>();
            dctn.Add("Host", host);
            host.Add("HostAddress", _uri.OriginalString);

            try
            {
                var dName = Dns.GetHostAddresses(_uri.Host);
                host.Add("HostFound", dName.Length >= 1);
                host.Add("HostIPAddresses", dName);
            }
            catch
            {
                host.Add("HostFound", false);
            }

            if (_serverCertificate != null)
            {
                Dictionary<string, object> server = new Dictionary<string, object>();
                dctn.Add("ServerCertificate", server);
                server.Add("ServerCertificateSubjectName", _serverCertificate.Subject);
                server.Add("ServerCertificateIssuer", _serverCertificate.Issuer);
                // These warnings come from the last handshake, while the client certificate
                // warnings below are computed again on each call.
                server.Add("ServerCertificateWarnings", _serverCertificateWarnings);
            }
            if (_clientCertificate != null)
            {
                Dictionary<string, object> client = new Dictionary<string, object>();
                dctn.Add("ClientCertificate", client);
                client.Add("ClientCertificateFound", true);
                client.Add("ClientCertificateSubjectName", _clientCertificate.Subject);
                client.Add("ClientCertificateIssuer", _clientCertificate.Issuer);
                client.Add("ClientCertificateWarnings", _certificateValidator.Validate(_clientCertificate));
            }

            if (_hubConnection.State == ConnectionState.Connected)
            {
                PingHelper pingHelper = new PingHelper(_hubProxy);
                int ping = pingHelper.Ping();
                dctn.Add("Latency", ping);
            }

            host.Add("LastTimeConnected", LastTimeConnected);
            host.Add("LastTimeReconnected", LastTimeReconnected);
            host.Add("LastTimeDisconnected", LastTimeDisconnected);
            host.Add("LastHttpExceptions", LastHttpExceptions);
        }

        public override bool IsSecureElementInserted => throw new NotSupportedException("IsSecureElementInserted");

        public override bool IsSecureElementReady => throw new NotSupportedException("IsSecureElementReady");

        /// <summary>
        /// After Stop this is a no-op, so a stopped proxy cannot be restarted.
        /// </summary>
        public override void Start(Guid invocationId)
        {
            if (_stopped) return;

            Connect(invocationId);
        }

        /// <summary>
        /// Used as the server-certificate callback of the HTTP handler. The requested host is taken
        /// from a WebRequest or string sender; any other sender, such as the HttpRequestMessage
        /// passed by ValidatingHttpClient, falls back to the configured URI's host. The method
        /// group converts to that Func delegate because its parameter types are base types of the
        /// Func's.
        /// </summary>
        private bool _hubConnection_Validate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            var hostName = _uri.Host;
            if (sender is WebRequest webRequest)
                hostName = webRequest.RequestUri.Host;
            //Bugfix: SignalR ref. 2013022504000965
            else if (sender is string host)
                hostName = host;
            if (string.IsNullOrEmpty(hostName))
                return false;

            //Remove port information
            if (hostName.Contains(":"))
            {
                // Strips the port, so "host:443" becomes "host".
                hostName = hostName.Split(':')[0];
            }
            hostName = hostName.ToLower();

            _serverCertificate = new X509Certificate2(certificate);

            // Registers the chain only the first time a certificate is seen, so later handshakes
            // do not replace the cached chain.
            if (!_chainCache.ContainsChainFor(_serverCertificate))
                _chainCache.RegisterChainFor(_serverCertificate, chain);

            var serverNameTmp = _serverCertificate.GetNameInfo(X509NameType.DnsName, false);
            if (serverNameTmp == null) return false;
            var serverName = serverNameTmp.ToLower();


            //make sure this is the same host we requested.
            if (hostName != serverName && !hostName.EndsWith("." + serverName, StringComparison.Ordinal))
                return false;

            // Stored before aggregation so that ProvideDiagnose can show why a handshake was
            // refused.
            _serverCertificateWarnings = _certificateValidator.Validate(_serverCertificate);

            return AggregateServerCertificateWarnings(_serverCertificateWarnings);
        }

        /// <summary>
        /// The library's own http client, with the validation method above as the server
        /// certificate callback of every handler it builds.
        /// </summary>
        private sealed class ValidatingHttpClient : DefaultHttpClient
        {
            private readonly Func<HttpRequestMessage, X509Certificate2, X509Chain, SslPolicyErrors, bool> _validate;

            internal ValidatingHttpClient(Func<HttpRequestMessage, X509Certificate2, X509Chain, SslPolicyErrors, bool> validate)
            {
                _validate = validate;
            }

            /// <summary>
            /// Replaces the handler's default server-certificate check, so _hubConnection_Validate
            /// alone decides whether the TLS connection is accepted. The cast requires the base
            /// class to return an HttpClientHandler.
            /// </summary>
            protected override HttpMessageHandler CreateHandler()
            {
                var handler = (HttpClientHandler)base.CreateHandler();
                handler.ServerCertificateCustomValidationCallback = _validate;
                return handler;
            }
        }

        /// <summary>
        /// Returns true unless a listed warning blocks the connection, and stops at the first one.
        /// An empty list gives true; a list of [NotTrusted] gives false; [RevocationNotChecked]
        /// gives true only when revocation validation is Disabled or the server is the single host
        /// named below. Warning values without a case are ignored.
        /// </summary>
        public bool AggregateServerCertificateWarnings(List<CertificateWarning> certificateWarnings)
        {
            bool result = true;
            
            foreach (CertificateWarning certificateWarning in certificateWarnings)
            {
                switch (certificateWarning)
                {
                    case CertificateWarning.AfterValidTimeSpan:
                        result = false;
                        break;
                    case CertificateWarning.BeforeValidTimeSpan:
                        result = false;
                        break;
                    case CertificateWarning.Invalid:
                        result = false;
                        break;
                    case CertificateWarning.Revoked:
                        result = false;
                        break;
                    case CertificateWarning.RevocationNotChecked:
                        if (_revocationValidationType != RevocationValidationType.Disabled && 
                            _uri.Host.ToLowerInvariant() != "signing-host-01.example")
                            result = false;
                        break;
                    case CertificateWarning.NotTrusted:
                        result = false;
                        break;
                }

                if (!result) break;
            }
            
            return result;
        }

        /// <summary>
        /// The time is recorded even after Stop, but the reconnect is only flagged while the proxy
        /// is still running.
        /// </summary>
        private void _hubConnection_Closed()
        {
            LastTimeDisconnected = DateTime.UtcNow;

            if (_stopped)
                return;

            Reconnect();
        }

        /// <summary>
        /// Only sets a flag, so the actual restart happens within about a second on the monitor
        /// thread, outside the caller's lock or event.
        /// </summary>
        private void Reconnect()
        {
            LastTimeDisconnected = DateTime.UtcNow;
            _logger.LogVerbose("Reconnect called.");
            _reconnectIssued = true;
        }

        /// <summary>
        /// The state check is repeated inside the lock because the monitor and Start can both reach
        /// this point, and only one of them may start the connection. Any start failure or a start
        /// that takes longer than 10 seconds flags another attempt, so retries continue until the
        /// connection is up or the proxy is stopped.
        /// </summary>
        public void Connect(Guid invocationId)
        {
            _logger.LogVerbose($@"Connect called. HubconnectionState: {_hubConnection.State} Proxy stopped: {_stopped} ");
            if (!_stopped && _hubConnection.State == ConnectionState.Disconnected)
            {
                lock (_reconnectSyncRoot)
                {
                    if (!_stopped && _hubConnection.State == ConnectionState.Disconnected)
                    {
                        try
                        {
                            _logger.LogVerbose("Start hub connection: " + _hubConnection.Url + ".");
                            // Passing the validating client ties certificate checks to this
                            // connection rather than to the process-wide ServicePointManager
                            // callback.
                            var task = _hubConnection.Start(new ValidatingHttpClient(_hubConnection_Validate));
                            // On a timeout the connection may still be Connecting, so the retried
                            // Connect does nothing until the state falls back to Disconnected.
                            if (!task.Wait(10000))
                            {
                                _logger.LogError("Start failed.");
                                Reconnect();
                                return;
                            }
                            LastTimeConnected = DateTime.UtcNow;
                            _logger.LogVerbose($"Start succeeded.");
                        }
                        catch (Exception e)
                        {
                            // Flattening turns nested aggregates into one level, so InnerException
                            // is the first underlying error; web and socket errors log only their
                            // message, and other errors log the full exception.
                            if (e is AggregateException aggregateException)
                                e = aggregateException.Flatten();
                            if (e.InnerException != null && e.InnerException is WebException webException)
                            {
                                _logger?.LogError("Connection: Could not start hubconnection: " + webException.Message + ".");
                            }
                            else if (e.InnerException != null && e.InnerException is SocketException socketException)
                            {
                                _logger?.LogError("Connection: Could not start hubconnection: " + socketException.Message + ".");
                            }
                            else
                            {
                                _logger?.LogError("Connection: Could not start hubconnection.", e);
                            }
                            Reconnect();
                        }
                    }
                }
            }
        }

        public override void InitializeCaches(Guid invocationId)
        {
            throw new NotSupportedException("InitializeCaches");
        }

        /// <summary>
        /// The order matters. The monitor is disposed first so that no tick can reconnect during
        /// shutdown. Unregistering runs while the hub is still connected. Disconnect must come
        /// before _stopped is set, because it only stops the connection when the proxy is not yet
        /// stopped. A second call returns immediately.
        /// </summary>
        public override void Stop()
        {
            _logger.LogVerbose("Stop called.");
            if (_stopped) return;

            _monitor?.Dispose();
            _logger.LogVerbose("Calling disconnect.");
            ((IResponseService)this).UnregisterConnection(Guid.NewGuid());
            Disconnect();

            _stopped = true;

            // Stopping the connection in Disconnect raises Closed while _stopped was still false,
            // which set this flag; it is cleared here.
            _reconnectIssued = false;

            if (_enableCsp)
            {
                _logger.LogVerbose("Calling release.");
                CspBinding.Release();
                ClearSslCache();
            }

            // Clears the process-wide validation callback, so later TLS connections in the process
            // use default validation.
            ServicePointManager.ServerCertificateValidationCallback = null;

            _hubConnection?.Dispose();
            _randomCryptoServiceProvider?.Dispose();
        }

        private void Disconnect()
        {
            _logger.LogVerbose("Disconnect called.");

            if (!_stopped)
            {
                _logger.LogVerbose("Calling stop.");
                try
                {
                    _hubConnection.Stop();
                }
                catch
                {
                    // ignored
                }
            }
            else
            {
                _logger.LogVerbose("Not calling stop, allready in stopped state.");
            }
        }


        /// <summary>
        /// Uses reflection on a non-public static field of the framework's SSL session cache and
        /// clears its cached credentials after the CSP certificate is released. If the field is
        /// missing or is not a Hashtable, nothing is cleared.
        /// </summary>
        private void ClearSslCache()
        {
            var assembly = Assembly.GetAssembly(typeof(SslStream));
            var type = assembly.GetType("System.Net.Security.SslSessionsCache");
            var field = type.GetField("s_CachedCreds", BindingFlags.NonPublic | BindingFlags.Static);
            var cache = field?.GetValue(null);
            var hashtable = cache as Hashtable;
            hashtable?.Clear();
        }

        /// <summary>
        /// An empty session id is answered at once with a local SessionNotOpen cancellation and no
        /// server call. Otherwise the result of the invocation is not used; the secure element
        /// arrives later through the SecureElementRetrieved message.
        /// </summary>
        public override void RetrieveSecureElement(Guid sessionId, Guid invocationId)
        {
            if (sessionId == Guid.Empty)
            {
                HandleSecureElementRetrieveCancelled(sessionId, invocationId, SecureElementRetrieveCancelledReason.SessionNotOpen);
                return;
            }
            Task<Guid> task = _hubProxy.Invoke<Guid>("FetchSecureElement", sessionId, invocationId);
            task.Wait(TTTL);
        }

        public override void OpenDetachedSession(Guid sessionId, Guid invocationId, string ura)
        {
            // The client certificate's raw bytes, Base64-encoded, are sent as the session's
            // application data.
            var applicationData = Convert.ToBase64String(_clientCertificate.RawData);
            Task<Guid> task = _hubProxy.Invoke<Guid>("OpenSession", sessionId, invocationId, applicationData,
                _applicationName);
            task.Wait(TTTL);
        }

        public override void RetrieveSession(Guid sessionId, Guid invocationId)
        {
            Task<Guid> task = _hubProxy.Invoke<Guid>("FetchSession", sessionId, invocationId);
            task.Wait(TTTL);
        }

        /// <summary>
        /// Unregistering never throws to the caller: a timeout, a false result or a failed
        /// invocation is logged and swallowed, which lets Stop go on to disconnect.
        /// </summary>
        void IResponseService.UnregisterConnection(Guid invocationId)
        {
            try
            {
                Task<bool> task = _hubProxy.Invoke<bool>("UnregisterSignerConnection", invocationId);
                if (!task.Wait(TTTL) || !task.Result) throw new ApplicationException("Hubproxy UnregisterSignerConnection failed.");
            }
            catch (Exception e)
            {
                if (e is AggregateException aggregateException)
                    e = aggregateException.Flatten();
                _logger?.LogError("Error while unregister signer connection: ", e);
            }
        }

        public override void OpenAttachedSession(Guid sessionId, Guid secureElementId, SecureString pin)
        {
            // The PIN-based attached session is not supported over this channel; a new invocation
            // id is generated for the cancellation because none is passed in.
            HandleSessionOpenCancelled(sessionId, Guid.NewGuid(), SessionOpenCancelledReason.Unsupported);
        }

        public event NonceInformationRetrievedEventHandler NonceInformationRetrieved;
        public event TransactionSubmittedEventHandler TransactionSubmitted;

        public void SubmitSignedBag(Guid sessionId, Guid invocationId, Guid transactionId, SignedDataBag signedDataBag)
        {
            Task<Guid> task = _hubProxy.Invoke<Guid>("SubmitSignedBag", sessionId, invocationId, transactionId, signedDataBag);
            task.Wait(TTTL);
        }

        public void RetrieveNonceInformation(Guid invocationId, string nonce, SecureElement secureElement)
        {
            Task<bool> task = _hubProxy.Invoke<bool>("FetchNonceInformation", invocationId, nonce, secureElement);
            task.Wait(TTTL);
        }

        public void AcceptSession(Guid sessionId, Guid invocationId)
        {
            Task<Guid> task = _hubProxy.Invoke<Guid>("AcceptSession", sessionId, invocationId);
            task.Wait(TTTL);
        }

        public void CancelOpenSession(Guid sessionId, Guid invocationId, SessionOpenCancelledReason reason)
        {
            Task<Guid> task = _hubProxy.Invoke<Guid>("CancelOpenSession", sessionId, invocationId, reason);
            task.Wait(TTTL);
        }

        public override void CloseSession(Guid sessionId, Guid invocationId, SessionClosedReason reason)
        {
            Task<Guid> task = _hubProxy.Invoke<Guid>("CloseSession", sessionId, invocationId, reason);
            task.Wait(TTTL);
        }

        /// <summary>
        /// With a signer user name, the session id is sent as Guid.Empty and the server resolves
        /// the target by user name; the overloads below send a session id and an empty user name
        /// instead.
        /// </summary>
        public override void SubmitBag(string signerUserName, Guid invocationId, Guid transactionId, SignDataRequestBag signDataRequestBag)
        {
            Task<Guid> task = _hubProxy.Invoke<Guid>("SubmitBag", Guid.Empty, invocationId, transactionId, signerUserName, signDataRequestBag);
            task.Wait(TTTL);
        }

        /// <summary>
        /// False while the connection is connecting, reconnecting or disconnected, and also when no
        /// connection exists.
        /// </summary>
        public override bool CanExecute => _hubConnection?.State == ConnectionState.Connected;

        public override ExecutionMode ExecutionMode => ExecutionMode.SingleThreaded;

        public override void SubmitBag(Guid sessionId, Guid invocationId, Guid transactionId, SignDataRequestBag signDataRequestBag)
        {
            Task<Guid> task = _hubProxy.Invoke<Guid>("SubmitBag", sessionId, invocationId, transactionId, string.Empty, signDataRequestBag);
            task.Wait(TTTL);
        }

        public override void SubmitBag(Guid sessionId, Guid invocationId, Guid transactionId, SignDataRequestBag signDataRequestBag, bool localhost)
        {
            Task<Guid> task = _hubProxy.Invoke<Guid>("SubmitBag", sessionId, invocationId, transactionId, string.Empty, signDataRequestBag);
            task.Wait(TTTL);
        }

        public override void SubmitSignedNonce(Guid sessionId, Guid invocationId, string signature, string nonce)
        {
            Task<bool> task = _hubProxy.Invoke<bool>("SubmitSignedNonce", sessionId, invocationId, signature);
            task.Wait(TTTL);
        }
        /// <summary>
        /// The handler is copied to a local first, so an unsubscribe on another thread between the
        /// null check and the call cannot cause a NullReferenceException.
        /// </summary>
        private void InternalHandleTransactionSubmitted(Guid sessionId, Guid invocationId, Guid transactionId, SignDataRequestBag signDataRequestBag)
        {
            TransactionSubmittedEventHandler transactionSubmittedEventHandler = TransactionSubmitted;
            transactionSubmittedEventHandler?.Invoke(
                this,
                new TransactionSubmittedEventArgs(sessionId, invocationId, transactionId, signDataRequestBag));
        }

        private void InternalHandleNonceInformationRetrieved(Guid sessionId, Guid invocationId,
            NonceInformation nonceInformation, List<string> applicantChain)
        {
            // The applicant's chain is cached before subscribers are raised, so they can already
            // validate against it.
            _chainCache.RegisterChainFor(nonceInformation.ApplicantCertificate, applicantChain);
            NonceInformationRetrieved?.Invoke(this, new NonceInformationRetrievedEventArgs(sessionId, invocationId, nonceInformation));
        }
        private void InternalHandleSessionOpened(Guid sessionId, Guid invocationId,
            SecureElement secureElement, List<string> signerChain)
        {
            // Chain registration and the base handler run on a pool thread, so the SignalR receive
            // path is not blocked by them.
            ThreadPool.QueueUserWorkItem(a =>
            {
                //Register chains here.
                foreach (var cert in secureElement.Certificates)
                    _chainCache.RegisterChainFor(cert.RawValue, signerChain);

                HandleSessionOpened(sessionId, invocationId, secureElement);
            });
        }

        private void InternalHandleSessionRetrieved(Guid sessionId, Guid invocationId,
            SecureElement secureElement, List<string> signerChain)
        {
            //Register chains here.
            foreach (var cert in secureElement.Certificates)
                _chainCache.RegisterChainFor(cert.RawValue, signerChain);

            HandleSessionRetrieved(sessionId, invocationId, secureElement);
        }

        private List<byte[]> ToByteChain(List<string> chain)
        {
            return chain.Select(Convert.FromBase64String).ToList();
        }

        /// <summary>
        /// Builds the new connection and proxy completely, swaps them in, connects the new one and
        /// only then tears down the old one. The repeated _stopped checks abandon the rebuild if
        /// Stop runs in the middle.
        /// </summary>
        internal void Reset()
        {
            _logger.LogVerbose("Reset called.");

            var newClientId = Guid.NewGuid();

            _logger.LogVerbose("Calling disconnect.");

            if(_stopped)
                return;

            HubConnection oldHubConnection = _hubConnection;
            
            if (_stopped)
                return;

            HubConnection newHubConnection = ConstructHubConnection();

            if (_stopped)
                return;

            IHubProxy newHubProxy = ConstructHubProxy(newHubConnection);

            _logger.LogVerbose("Calling connect.");

            if (_stopped)
                return;

            _hubProxy = newHubProxy;
            
            _hubConnection = newHubConnection;

            Connect(newClientId);

            DestructHubConnection(oldHubConnection);
        }

        /// <summary>
        /// The server's request is turned into a full rebuild, which the monitor runs through Reset
        /// on its next tick.
        /// </summary>
        private void _hubConnection_Reconnect()
        {
            _resetIssued = true;
        }

        /// <summary>
        /// Open Session with attached Signer.
        /// </summary>
        /// <param name="sessionId">SessionId provided by server.</param>
        /// <param name="invocationId">InvocationId provided by server.</param>
        /// <param name="certificate">Certificate of attached signer.</param>
        public override void OpenAttachedSession(Guid sessionId, Guid invocationId, X509Certificate2 certificate)
        {
            // Reports Unsupported through the base cancellation handler with the caller's
            // invocation id.
            HandleSessionOpenCancelled(sessionId, invocationId, SessionOpenCancelledReason.Unsupported);
        }

        public override void FetchDataEntries(Guid sessionId, Guid invocationId)
        {
            throw new NotSupportedException("FetchDataEntries");
        }
        
        public override void FetchDataEntry(Guid sessionId, Guid invocationId, Guid dataEntryId)
        {
            throw new NotSupportedException("FetchDataEntry");
        }
        
        public override void FetchDataEntry(Guid invocationId, Guid dataEntryId)
        {
            throw new NotSupportedException("FetchDataEntry");
        }

        public override void CheckPin(Guid sessionId, Guid invocationId, SecureString pin)
        {
            throw new NotSupportedException("CheckPin");
        }
    }
}

/*
 * Builds and tears down named sets of client SDK components, keeping every component in
 * process-wide static dictionaries keyed by an instance name. Initialize builds the full manager
 * stack around one started REST service proxy. InitializeClient builds a lighter set around a
 * proxy factory, with linked session and transaction clients. Both run under one lock and register
 * the configuration last. Instance hands out lightweight handles that carry the name and that
 * initialization's logger, and the getters look components up by that name. Disposing any handle
 * stops and removes the whole set for its name, unless the name was initialized again in between.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Nl.Lanmero.Cid.Client.Sdk.Core;
using Nl.Lanmero.Cid.Client.Sdk.Core.Algorithms;
using Nl.Lanmero.Cid.Client.Sdk.Core.Assemblers;
using Nl.Lanmero.Cid.Client.Sdk.Core.Caching;
using Nl.Lanmero.Cid.Client.Sdk.Core.Diagnose;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;
using Nl.Lanmero.Cid.Client.Sdk.Core.Parsers;
using Nl.Lanmero.Cid.Client.Sdk.Core.Store;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;
using Nl.Lanmero.Cid.Client.Sdk.Core.Validators;
using Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest;
using Nl.Lanmero.Cid.Sdk.SoftCertificate.Gateway;
using ServiceProxy = Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.ServiceProxy;

namespace Nl.Lanmero.Cid.Client.Sdk.Web
{
    /// <summary>
    /// Implements three interfaces over one shared static state. An object of this class is only a
    /// handle, so two handles for the same name read and tear down the same components.
    /// </summary>
    public class InstanceManager : IInstanceManager, IDisposable, IClientInstanceManager
    {
        #region private

        /// <summary>
        /// All dictionaries are static and keyed by instance name. An entry stays until Dispose is
        /// called on any handle made for that initialization of the name, or the initialization fails.
        /// </summary>
        private static Dictionary<string, IServiceProxy> _serviceProxyDictionary = new Dictionary<string, IServiceProxy>();

        /// <summary>
        /// Only Dispose reads this dictionary. When an entry exists for the name, Dispose stops it
        /// through ServiceProxyBase and removes it.
        /// </summary>
        private static Dictionary<string, SignerServiceProxy> _signerServiceProxyDictionary = new Dictionary<string, SignerServiceProxy>();

        /// <summary>
        /// Filled only by InitializeClient. Initialize builds its own proxy factory and passes it
        /// straight to the managers without storing it here.
        /// </summary>
        private static Dictionary<string, ServiceProxyFactory> _serviceProxyFactoryDictionary = new Dictionary<string, ServiceProxyFactory>();
        /// <summary>
        /// Filled only by Initialize, as are the data, transaction, validation and secure element
        /// dictionaries. Their getters therefore throw "not initialized" for a name set up only
        /// with InitializeClient.
        /// </summary>
        private static Dictionary<string, SessionManager> _sessionManagerDictionary = new Dictionary<string, SessionManager>();
        private static Dictionary<string, DataManager> _dataManagerDictionary = new Dictionary<string, DataManager>();
        /// <summary>
        /// The main invocation service per name. It is created with the logger and passed to the
        /// managers, clients and diagnose service. Dispose releases it after all of them.
        /// </summary>
        private static Dictionary<string, InvocationService> _invocationServiceDictionary = new Dictionary<string, InvocationService>();
        /// <summary>
        /// A second invocation service per name. It is started before the logger exists and is
        /// handed to CreateLogger. Dispose releases it last, after the logger itself.
        /// </summary>
        private static Dictionary<string, InvocationService> _loggingServiceDictionary = new Dictionary<string, InvocationService>();
        private static Dictionary<string, TransactionManager> _transactionManagerDictionary = new Dictionary<string, TransactionManager>();
        private static Dictionary<string, ValidationManager> _validationManagerDictionary = new Dictionary<string, ValidationManager>();
        private static Dictionary<string, global::Nl.Lanmero.Cid.Client.Sdk.Core.DiagnoseProvider> _diagnoseProviderDictionary = new Dictionary<string, global::Nl.Lanmero.Cid.Client.Sdk.Core.DiagnoseProvider>();
        private static Dictionary<string, SecureElementStore> _secureElementStoreDictionary = new Dictionary<string, SecureElementStore>();
        /// <summary>
        /// Its key is what marks a name as initialized. Both initializers test it for duplicates,
        /// Instance and the client getters test it for access, and Dispose removes it early in
        /// teardown.
        /// </summary>
        private static Dictionary<string, Configuration> _configurationDictionary = new Dictionary<string, Configuration>();
        /// <summary>
        /// Dispose compares the stored logger with a handle's own logger by reference. That
        /// comparison decides whether the handle still belongs to the current initialization.
        /// </summary>
        private static Dictionary<string, ILogger> _loggerDictionary = new Dictionary<string, ILogger>();
        private static Dictionary<string, ISessionStore> _sessionStoreDictionary = new Dictionary<string, ISessionStore>();
        private static Dictionary<string, ISignRequestBagStore> _signRequestBagStoreDictionary = new Dictionary<string, ISignRequestBagStore>();
        private static Dictionary<string, IChainCache> _chainCacheDictionary = new Dictionary<string, IChainCache>();
        /// <summary>
        /// Filled by InitializeClient, which sets up the session client and transaction client
        /// together.
        /// </summary>
        private static Dictionary<string, ISessionClient> _sessionClientDictionary = new Dictionary<string, ISessionClient>();
        /// <summary>
        /// Besides InitializeClient, the TransactionClient getter can add an entry later, on first
        /// access.
        /// </summary>
        private static Dictionary<string, ITransactionClient> _transactionClientDictionary = new Dictionary<string, ITransactionClient>();

        private static Dictionary<string, ICertificateValidator> _certificateValidatorDictionary =
            new Dictionary<string, ICertificateValidator>();

        /// <summary>
        /// Guards both initializers, the lazy creation of the transaction client, and Dispose.
        /// Monitor locks are reentrant, so a failed initialization can run Dispose while it still
        /// holds the lock.
        /// </summary>
        private static readonly object Lock = new object();

        /// <summary>
        /// These keys register the assembler for each token or hash profile. Both initialization
        /// paths use the same four keys.
        /// </summary>
        internal const string TokenProfile1 = "token-1";
        internal const string TokenProfile2 = "token-2";
        internal const string TokenProfile3 = "token-3";
        internal const string HashProfile1 = "hash-1";

        /// <summary>
        /// The token hash algorithm map and the signature validator map share these keys, so one
        /// algorithm name selects an entry in both.
        /// </summary>
        internal const string Sha1Algorithm = "sha-1";
        internal const string Sha256Algorithm = "sha-256";

        // Dictionary for the configured environments
        internal static Dictionary<string, Environment> _environments;

        // Dictionary for all the diagnose providers per instance
        private static Dictionary<string, List<global::Nl.Lanmero.Cid.Client.Sdk.Core.Diagnose.IDiagnoseProvider>> _diagnoseProvidersDictionary = new Dictionary<string, List<global::Nl.Lanmero.Cid.Client.Sdk.Core.Diagnose.IDiagnoseProvider>>();

        /// <summary>
        /// This flag belongs to the handle. A second Dispose on the same handle returns at once,
        /// while other handles for the same name keep their own flag.
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// The logger of the initialization this handle was made for. Each initialization builds
        /// its own, so Dispose can tell a later initialization of the same name apart.
        /// </summary>
        private ILogger _logger;

        /// <summary>
        /// Private, so handles come only from Instance or from the cleanup after a failed
        /// initialization.
        /// </summary>
        private InstanceManager()
        {

        }

        /// <summary>
        /// Sets up the client variant under a name: logger, invocation services, stores,
        /// certificate validation, diagnostics, a service proxy factory, and linked session and
        /// transaction clients. Throws InvocationException when the name is already initialized,
        /// whether that is found before the lock or inside it. Any other failure tears down what
        /// was registered and then rethrows.
        /// </summary>
        internal static void InitializeClient(Configuration configuration, Dictionary<string, Environment> environments, string instanceName = "DefaultInstance")
        {
            // This first check runs without the lock, so a repeated call fails fast. The second
            // check, inside the lock, settles the race when two threads start the same name at
            // once.
            if (!_configurationDictionary.ContainsKey(instanceName))
            {
                // The try sits inside the lock, so the failure cleanup in the catch also runs
                // while the lock is held.
                lock (Lock) try
                {
                    if (!_configurationDictionary.ContainsKey(instanceName))
                    {
                        // One identifier per start, written into the Start log line so that line
                        // can be matched to this initialization. The protocol setting that follows
                        // is process-wide, so it applies to every name, not just this one.
                        var startGuid = Guid.NewGuid();

                        // Increase .NET default security protocol type (Ssl3, Tls) to a higher security standard (Tls, Tls11, Tls12)
                        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls |
                                                                           System.Net.SecurityProtocolType.Tls11 |
                                                                           System.Net.SecurityProtocolType.Tls12;

                        // Started and registered before the logger is built. If CreateLogger
                        // throws, the teardown in the catch still finds and disposes this service.
                        var loggingService = new InvocationService();
                        loggingService.Start();
                        _loggingServiceDictionary.Add(instanceName, loggingService);

                        // Example: a LogTarget other than File or Event makes CreateLogger throw
                        // ArgumentException. The name then holds only a logging service. The
                        // cleanup handle gets a null logger, which equals the value returned for
                        // the absent logger entry, so teardown runs and removes the service.
                        var logger = CreateLogger(configuration, loggingService);

                        logger.LogVerbose($"Start {Assembly.GetExecutingAssembly().GetName().Version}|{startGuid}");

                        // Stored right after the first log line. From here on, a failure's cleanup
                        // handle carries this logger, which matches the stored one and so lets
                        // teardown proceed.
                        _loggerDictionary.Add(instanceName, logger);

                        // Unlike the logging service, this one receives the logger. The diagnose
                        // service and both clients share it.
                        var invocationService = new InvocationService(logger);
                        invocationService.Start();
                        _invocationServiceDictionary.Add(instanceName, invocationService);

                        // Stored per name so Dispose can drop it. The same store object is passed
                        // to the session client.
                        var sessionStore = new MemorySessionStore();
                        _sessionStoreDictionary.Add(instanceName, sessionStore);

                        // One cache per name, shared by the certificate validator and the proxy
                        // factory.
                        var chainCache = new ChainCache();
                        _chainCacheDictionary.Add(instanceName, chainCache);

                        // Built from the configuration's validation options and trusted
                        // certificates. The same validator instance goes to the proxy factory and
                        // the session client.
                        var certificateValidator = new DefaultCertificateValidator(configuration.SignatureValidationOptions, chainCache, configuration.TrustedCertificates);
                        _certificateValidatorDictionary.Add(instanceName, certificateValidator);

                        var certificateParser = new DefaultCertificateParser();

                        // The inner diagnose provider is handed to the proxy factory. The wrapping
                        // service built from the list is what the DiagnoseProvider getter returns.
                        var diagnoseProvider = new global::Nl.Lanmero.Cid.Client.Sdk.Core.Diagnose.DiagnoseProvider();
                        var diagnoseProviders = new List<global::Nl.Lanmero.Cid.Client.Sdk.Core.Diagnose.IDiagnoseProvider> { diagnoseProvider};
                        _diagnoseProvidersDictionary.Add(instanceName, diagnoseProviders);

                        var diagnoseService = new global::Nl.Lanmero.Cid.Client.Sdk.Core.DiagnoseProvider(invocationService, diagnoseProviders);
                        _diagnoseProviderDictionary.Add(instanceName, diagnoseService);

                        var sha1TokenHashAlgorithm = new Token1Sha1HashAlgorithm();
                        var sha256TokenHashAlgorithm = new Token1Sha256HashAlgorithm();

                        var tokenHashAlgorithms = new Dictionary<string, ITokenHashAlgorithm>
                        {
                            { Sha1Algorithm, sha1TokenHashAlgorithm },
                            { Sha256Algorithm, sha256TokenHashAlgorithm }
                        };

                        var assemblerDictionary = new Dictionary<string, IAssembler>();
                        assemblerDictionary.Add(TokenProfile1, new Token1Assembler(tokenHashAlgorithms));
                        assemblerDictionary.Add(TokenProfile2, new Token2Assembler(tokenHashAlgorithms));
                        assemblerDictionary.Add(TokenProfile3, new Token3Assembler(tokenHashAlgorithms));
                        assemblerDictionary.Add(HashProfile1, new Hash1Assembler());

                        var signatureValidator = new Dictionary<string, ISignatureValidator>();
                        signatureValidator.Add(Sha1Algorithm, new Sha1SignatureValidator(configuration.SignatureValidationOptions));
                        signatureValidator.Add(Sha256Algorithm, new Sha256SignatureValidator(configuration.SignatureValidationOptions));

                        var signRequestBasStore = new MemorySignRequestBagBagStore();
                        _signRequestBagStoreDictionary.Add(instanceName, signRequestBasStore);

                        // A static field shared by all names. Each InitializeClient call replaces
                        // it for every name, and Dispose leaves it in place.
                        _environments = environments;

                        // Revocation checking is passed as Disabled here whatever the configuration
                        // holds.
                        var serviceProxyFactory = new ServiceProxyFactory(
                            logger,
                            configuration.ApplicationName,
                            certificateValidator,
                            chainCache,
                            global::Nl.Lanmero.Cid.Client.Sdk.Options.RevocationValidationType.Disabled,
                            configuration.GroupId,
                            _environments,
                            diagnoseProvider,
                            configuration.ClientCertificate,
                            configuration.EnableCsp);
                        // Stored so that Dispose disposes the factory first, before any proxy is
                        // stopped.
                        _serviceProxyFactoryDictionary.Add(instanceName, serviceProxyFactory);

                        var sessionClient = new SessionClient(invocationService,
                            sessionStore,
                            certificateValidator,
                            serviceProxyFactory);
                        _sessionClientDictionary.Add(instanceName, sessionClient);

                        // SessionClient subscribes the transaction client's handlers to every
                        // proxy it builds, so both are created and linked here.
                        var transactionClient = new TransactionClient(invocationService, logger);
                        _transactionClientDictionary.Add(instanceName, transactionClient);
                        sessionClient.TransactionClient = transactionClient;
                        transactionClient.SessionClient = sessionClient;

                        // The configuration key is what Instance() and the getters test for
                        // "initialized". Added last, so the name only counts as initialized once
                        // every component above is in place.
                        _configurationDictionary.Add(instanceName, configuration);
                    }
                    else
                    {
                        // Reached when another thread registered the name between the unlocked
                        // check and the lock. The catch filter below then finds the key and lets
                        // this exception pass without teardown, so the instance that won the race
                        // survives.
                        throw new InvocationException("The instance manager is already initialized.");
                    }
                }
                catch when (!_configurationDictionary.ContainsKey(instanceName))
                {
                    // A start that failed part way releases what it had started, so the name can
                    // be initialized again.
                    new InstanceManager() { InstanceName = instanceName, _logger = _loggerDictionary.GetValueOrDefault(instanceName) }.Dispose();
                    // A bare throw rethrows the original exception with its stack, after the
                    // cleanup handle has disposed the partial set.
                    throw;
                }
            }
            else
            {
                // The fast path for a name that is already initialized, taken without the lock.
                throw new InvocationException("The instance manager is already initialized.");
            }
        }

        /// <summary>
        /// Picks the logger from the configured target. Both logger kinds take the configured log
        /// level and the given invocation service. An unknown target throws ArgumentException that
        /// names the value.
        /// </summary>
        internal static ILogger CreateLogger(Configuration conf, InvocationService svc)
        {
            switch (conf.LogTarget)
            {
                case LogTarget.File:
                    return new FileLogger(conf.LogLevel, conf.LogPath, svc, conf.LogFilePrefix);
                case LogTarget.Event:
                    return new EventLogger(conf.LogLevel, svc, conf.LogEventHandler);
                default:
                    throw new ArgumentException("Unknown LogTarget '" + conf.LogTarget + "'");
            }
        }

        #endregion

        #region Constructor(s)

        /// <summary>
        /// Sets up the full variant under a name. Besides the shared pieces, it starts one REST
        /// service proxy and builds the transaction, session, data, validation and secure element
        /// managers on it. The duplicate-name and failure rules are the same as in
        /// InitializeClient.
        /// </summary>
        public static void Initialize(Configuration configuration, string instanceName = "DefaultInstance")
        {
            if (!_configurationDictionary.ContainsKey(instanceName))
            {
                lock (Lock) try
                {
                    if (!_configurationDictionary.ContainsKey(instanceName))
                    {
                        var startGuid = System.Guid.NewGuid();

                        // Increase .NET default security protocol type (Ssl3, Tls) to a higher security standard (Tls, Tls11, Tls12)
                        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls |
                                                                           System.Net.SecurityProtocolType.Tls11 |
                                                                           System.Net.SecurityProtocolType.Tls12;

                        var loggingService = new InvocationService();
                        loggingService.Start();
                        _loggingServiceDictionary.Add(instanceName, loggingService);

                        var logger = CreateLogger(configuration, loggingService);

                        // The configuration is written at verbose level before any proxy starts,
                        // so a log shows which settings this start used.
                        logger.LogVerbose("--- Configuration ---");
                        logger.LogVerbose("Host: " + configuration.Url);
                        logger.LogVerbose("Application name: " + configuration.ApplicationName);
                        logger.LogVerbose($"Set GroupId: {configuration.GroupId}");
                        logger.LogVerbose($"Validation Configuration: {configuration.SignatureValidationOptions.RevocationValidationType}");
                        // The data path is logged only for the offline file revocation type.
                        if (configuration.SignatureValidationOptions.RevocationValidationType == global::Nl.Lanmero.Cid.Client.Sdk.Options.RevocationValidationType.OfflineFile)
                        {
                            logger.LogVerbose("Validation configuration path: " + configuration.SignatureValidationOptions.RevocationValidationDataPath);
                        }
                        // The same startGuid is passed to serviceProxy.Start below, which ties
                        // this log line to the proxy's start.
                        logger.LogVerbose($"Start {Assembly.GetExecutingAssembly().GetName().Version}|{startGuid}");
                      
                        // As in InitializeClient, storing the logger here lets the failure cleanup
                        // match it and tear the name down.
                        _loggerDictionary.Add(instanceName, logger);

                        var invocationService = new InvocationService(logger);
                        invocationService.Start();
                        _invocationServiceDictionary.Add(instanceName, invocationService);

                        var sessionStore = new MemorySessionStore();
                        _sessionStoreDictionary.Add(instanceName, sessionStore);

                        var chainCache = new ChainCache();
                        _chainCacheDictionary.Add(instanceName, chainCache);

                        var certificateValidator = new DefaultCertificateValidator(configuration.SignatureValidationOptions, chainCache, configuration.TrustedCertificates);
                        _certificateValidatorDictionary.Add(instanceName, certificateValidator);

                        // One parser, shared by the proxy factory, the session manager and the
                        // secure element store.
                        var certificateParser = new DefaultCertificateParser();

                        // Unlike the factory in InitializeClient, this one is not stored in a
                        // dictionary. It is reachable only through the session and data managers.
                        var serviceProxyFactory = new global::Nl.Lanmero.Cid.Sdk.SoftCertificate.Gateway.ServiceProxyFactory(
                            logger,
                            chainCache,
                            certificateParser,
                            certificateValidator);

                        // With EnableCsp set, the proxy gets a null client certificate; otherwise
                        // it gets the configured one. Both branches build the same type, and the
                        // cast gives the conditional expression the interface type. Here the
                        // configured revocation type is passed through, not Disabled.
                        var serviceProxy = configuration.EnableCsp
                            ? (IServiceProxy)new ServiceProxy(
                                configuration.Url,
                                null,
                                logger,
                                configuration.ApplicationName,
                                configuration.EnableCsp,
                                certificateValidator,
                                chainCache,
                                configuration.SignatureValidationOptions.RevocationValidationType,
                                configuration.GroupId)
                            : new ServiceProxy(
                                configuration.Url,
                                configuration.ClientCertificate,
                                logger,
                                configuration.ApplicationName,
                                configuration.EnableCsp,
                                certificateValidator,
                                chainCache,
                                configuration.SignatureValidationOptions.RevocationValidationType,
                                configuration.GroupId);

                        // Started before it is registered, so a Start that throws leaves nothing
                        // in the proxy dictionary. Dispose later calls Stop on the registered
                        // proxy.
                        serviceProxy.Start(startGuid);
                        _serviceProxyDictionary.Add(instanceName, serviceProxy);

                        var sha1TokenHashAlgorithm = new Token1Sha1HashAlgorithm();
                        var sha256TokenHashAlgorithm = new Token1Sha256HashAlgorithm();

                        // The three token assemblers share both hash algorithms. The hash profile
                        // assembler takes none.
                        var tokenHashAlgorithms = new Dictionary<string, ITokenHashAlgorithm>
                        {
                            { Sha1Algorithm, sha1TokenHashAlgorithm },
                            { Sha256Algorithm, sha256TokenHashAlgorithm }
                        };

                        // One map instance, shared by the transaction, validation and data
                        // managers.
                        var assemblerDictionary = new Dictionary<string, IAssembler>
                        {
                            { TokenProfile1, new Token1Assembler(tokenHashAlgorithms)},
                            { TokenProfile2, new Token2Assembler(tokenHashAlgorithms) },
                            { TokenProfile3, new Token3Assembler(tokenHashAlgorithms) },
                            { HashProfile1,  new Hash1Assembler()}
                        };


                        // Keyed like the hash algorithms, so "sha-1" and "sha-256" each select the
                        // matching validator. The same three managers share this map.
                        var signatureValidator = new Dictionary<string, ISignatureValidator>
                        {
                            { Sha1Algorithm, new Sha1SignatureValidator(configuration.SignatureValidationOptions) },
                            { Sha256Algorithm, new Sha256SignatureValidator(configuration.SignatureValidationOptions) }
                        };

                        // Shared by the transaction and data managers, and stored per name so
                        // Dispose removes it.
                        var signRequestBasStore = new MemorySignRequestBagBagStore();
                        _signRequestBagStoreDictionary.Add(instanceName, signRequestBasStore);
                        
                        // Built before the session manager, because the session manager takes it
                        // as a constructor argument.
                        var transactionManager = new TransactionManager(serviceProxy, invocationService,
                            assemblerDictionary, signRequestBasStore, sessionStore, certificateValidator,
                            signatureValidator, logger);
                        _transactionManagerDictionary.Add(instanceName, transactionManager);

                        // Takes the client certificate directly, whatever EnableCsp says, along
                        // with the proxy factory that is not stored elsewhere.
                        var sessionManager = new SessionManager(serviceProxy, invocationService, sessionStore,
                            certificateParser, chainCache, certificateValidator, configuration.ClientCertificate, serviceProxyFactory,
                            transactionManager, logger);
                        _sessionManagerDictionary.Add(instanceName, sessionManager);

                        var secureElementStore = new SecureElementStore(serviceProxy, invocationService, certificateParser, certificateValidator, chainCache);
                        _secureElementStoreDictionary.Add(instanceName, secureElementStore);

                        // Needs no service proxy. It works only from the assemblers, the
                        // certificate validator and the signature validators.
                        var validationManager = new ValidationManager(invocationService, assemblerDictionary, certificateValidator, signatureValidator, logger);
                        _validationManagerDictionary.Add(instanceName, validationManager);

                        // Here the inner diagnose provider wraps the service proxy, while in
                        // InitializeClient it takes no arguments.
                        var diagnoseProvider = new global::Nl.Lanmero.Cid.Client.Sdk.Core.Diagnose.DiagnoseProvider(serviceProxy);
                        var diagnoseProviders = new List<global::Nl.Lanmero.Cid.Client.Sdk.Core.Diagnose.IDiagnoseProvider> { diagnoseProvider };
                        _diagnoseProvidersDictionary.Add(instanceName, diagnoseProviders);

                        var diagnoseService = new global::Nl.Lanmero.Cid.Client.Sdk.Core.DiagnoseProvider(invocationService, diagnoseProviders);
                        _diagnoseProviderDictionary.Add(instanceName, diagnoseService);
                        
                        // Not stored per name. It is reachable only through the data manager.
                        var dataEntryStore = new MemoryDataEntryStore();
                        
                        var dataManager = new DataManager(serviceProxy, invocationService, sessionStore, assemblerDictionary,
                            configuration.ClientCertificate, signRequestBasStore, serviceProxyFactory, logger, dataEntryStore, signatureValidator);
                        _dataManagerDictionary.Add(instanceName, dataManager);

                        // The same final step as in InitializeClient. A failure anywhere before it
                        // reaches the catch below, because the key is still absent.
                        _configurationDictionary.Add(instanceName, configuration);
                    }
                    else
                    {
                        // As in InitializeClient, the catch filter lets this exception pass,
                        // leaving the instance that won the race intact.
                        throw new InvocationException("The instance manager is already initialized.");
                    }
                }
                catch when (!_configurationDictionary.ContainsKey(instanceName))
                {
                    // A start that failed part way releases what it had started, so the name can
                    // be initialized again.
                    new InstanceManager() { InstanceName = instanceName, _logger = _loggerDictionary.GetValueOrDefault(instanceName) }.Dispose();
                    throw;
                }
            }
            else
            {
                throw new InvocationException("The instance manager is already initialized.");
            }
        }

        #endregion

        #region IInstanceManager implementation

        /// <summary>
        /// Gets the sdk InstanceManager.
        /// </summary>
        public static IInstanceManager Instance(string instanceName = "DefaultInstance")
        {
            // Only the configuration key is checked. A handle is cheap: it carries just the name and
            // the logger of the current initialization.
            if (!_configurationDictionary.ContainsKey(instanceName))
                throw new InvocationException("The instance manager is not initialized.");

            // A new object on every call. Disposing any of these handles tears down the shared
            // components for the name, unless the name was initialized again since.
            return new InstanceManager() { InstanceName = instanceName, _logger = _loggerDictionary.GetValueOrDefault(instanceName) };
        }

        /// <summary>
        /// The instance name of this context.
        /// </summary>
        public string InstanceName { get; private set; }

        /// <summary>
        /// Gets the instance managed ISessionManager object.
        /// </summary>
        public ISessionManager SessionManager
        {
            get
            {
                // Checks its own dictionary rather than the configuration key. After
                // InitializeClient, Instance succeeds but this getter throws.
                if (_sessionManagerDictionary.TryGetValue(InstanceName, out var manager))
                {
                    return manager;
                }
                throw new InvocationException("The instance manager is not initialized.");

            }
        }

        #endregion

        #region CID 5.0 Webclient ClientCommunication

        ISessionClient IClientInstanceManager.SessionClient
        {
            get
            {
                // If the key is present but no session client exists, the name was set up with
                // Initialize. The indexer then throws KeyNotFoundException rather than
                // InvocationException.
                if (!_configurationDictionary.ContainsKey(InstanceName))
                    throw new InvocationException("The instance manager is not initialized.");
                return _sessionClientDictionary[InstanceName];
            }
        }


        /// <summary>
        /// The only getter here that can create a component after initialization has finished.
        /// </summary>
        ITransactionClient IClientInstanceManager.TransactionClient
        {
            get
            {
                if (!_configurationDictionary.ContainsKey(InstanceName))
                    throw new InvocationException("The instance manager is not initialized.");

                // InitializeClient creates the transaction client; otherwise it is created on
                // first access, with the same double-checked locking as initialization.
                if (!_transactionClientDictionary.ContainsKey(InstanceName))
                {
                    lock (Lock)
                    {
                        if (!_transactionClientDictionary.ContainsKey(InstanceName))
                        {
                            // These lookups fail when the name was torn down between the
                            // configuration check and taking the lock.
                            if (!_invocationServiceDictionary.TryGetValue(InstanceName, out var invocationService))
                            {
                                throw new InvocationException("The instance manager is not initialized.3");
                            }

                            if (!_loggerDictionary.TryGetValue(InstanceName, out var logger))
                            {
                                throw new InvocationException("The instance manager is not initialized.4");
                            }

                            // Goes through Instance and the SessionClient getter, so the name must
                            // still be initialized and must hold a session client. The as cast
                            // yields null for any other ISessionClient implementation.
                            var sessionClient = ((IClientInstanceManager)Instance(InstanceName)).SessionClient as SessionClient;

                            // Registered before the two are linked, then returned directly from
                            // inside the lock.
                            var transactionClient = new TransactionClient(invocationService, logger);
                            _transactionClientDictionary.Add(InstanceName, transactionClient);

                            sessionClient.TransactionClient = transactionClient;
                            transactionClient.SessionClient = sessionClient;
                            return transactionClient;
                        }
                    }
                }
                // The common path: the client already exists, from InitializeClient or from an
                // earlier lazy creation.
                return _transactionClientDictionary[InstanceName];
            }
        }

        /// <summary>
        /// Gets the instance managed ITransactionManager object.
        /// </summary>
        public ITransactionManager TransactionManager
        {
            get
            {
                // Same pattern as SessionManager: an entry exists only after Initialize.
                if (_transactionManagerDictionary.TryGetValue(InstanceName, out var manager))
                {
                    return manager;
                }
                throw new InvocationException("The instance manager is not initialized.");

            }
        }

        /// <summary>
        /// Gets the instance managed IDataManager object.
        /// </summary>
        public IDataManager DataManager
        {
            get
            {
                // An entry exists only after Initialize. The data manager also holds the only
                // reference to the data entry store.
                if (_dataManagerDictionary.TryGetValue(InstanceName, out var manager))
                {
                    return manager;
                }

                throw new InvocationException("The instance manager is not initialized.");
            }
        }

        /// <summary>
        /// Gets the instance managed IValidationManager object.
        /// </summary>
        public IValidationManager ValidationManager
        {
            get
            {
                // An entry exists only after Initialize, like the other manager getters.
                if (_validationManagerDictionary.TryGetValue(InstanceName, out var manager))
                {
                    return manager;
                }
                throw new InvocationException("The instance manager is not initialized.");
            }
        }

        /// <summary>
        /// Gets the instance managed ISecureElementStore object.
        /// </summary>
        public ISecureElementStore SecureElementStore
        {
            get
            {
                // An entry exists only after Initialize. The store is built on the started service
                // proxy.
                if (_secureElementStoreDictionary.TryGetValue(InstanceName, out var manager))
                {
                    return manager;
                }
                throw new InvocationException("The instance manager is not initialized.");
                
            }
        }
        /// <summary>
        /// Gets the version of the client sdk.
        /// </summary>
        /// <returns>version string e.g. 0.3.0.7</returns>
        public string Version => Assembly.GetAssembly(GetType()).GetName().Version.ToString();

        #endregion

        /// <summary>
        /// Gets the instance manages <see cref="IDiagnoseProvider"/> object
        /// </summary>
        public IDiagnoseProvider DiagnoseProvider
        {
            get
            {
                // The wrapping diagnose service is registered by both initialization paths, so
                // this getter works for either.
                if (_diagnoseProviderDictionary.TryGetValue(InstanceName, out var manager))
                {
                    return manager;
                }
                throw new InvocationException("The instance manager is not initialized.");
            }
        }

        /// <summary>
        /// Teardown takes the same lock as initialization and the lazy client creation.
        /// </summary>
        public void Dispose()
        {
            // Under the initialization lock, so a teardown never runs into an initialization.
            lock (Lock)
            {
                Dispose(true);
            }
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Tears down in a fixed order: proxy factory, service proxies, configuration key,
        /// diagnostics, managers and clients, stores, invocation service, then the logger and its
        /// logging service. Each component is fetched with TryGetValue, so entries that were never
        /// added are skipped. That lets the partial set left by a failed initialization go through
        /// the same steps.
        /// </summary>
        private void Dispose(bool disposing)
        {
            // A handle that has already run Dispose does nothing, even if its name was initialized
            // again since.
            if (_disposed)
            {
                return;
            }

            // Tears down the named instance for all handles, not just this one, but leaves a later
            // initialization of the name alone.
            if (disposing && _loggerDictionary.GetValueOrDefault(InstanceName) == _logger)
            {
                // Dispose managed resources
                _loggerDictionary.TryGetValue(InstanceName, out var logger);
                // Reached only when the stored logger is this handle's own, by reference. Example:
                // handles A and B come from one initialization. A disposes, and the name is set up
                // again. B.Dispose now finds a different logger, skips all teardown, and only
                // marks itself disposed.
                logger?.LogVerbose("Getting serviceproxy factory");
                if (_serviceProxyFactoryDictionary.TryGetValue(InstanceName, out var serviceProxyFactory))
                {
                    logger?.LogVerbose("Found Serviceproxy factory");
                    try
                    {
                        logger?.LogVerbose("Calling serviceproxy Dispose");
                        // An error from the factory is logged, not rethrown, and the entry is
                        // removed either way.
                        serviceProxyFactory?.Dispose();
                        logger?.LogVerbose("Serviceproxy dispose called");
                    }
                    catch (Exception e)
                    {
                        logger?.LogError("Exception while calling service proxy dispose.", e);
                    }
                    _serviceProxyFactoryDictionary.Remove(InstanceName);
                }

                logger?.LogVerbose("Getting serviceproxy");
                if (_serviceProxyDictionary.TryGetValue(InstanceName, out var serviceProxy))
                {
                    logger?.LogVerbose("Found Serviceproxy");
                    try
                    {
                        logger?.LogVerbose("Calling stop");
                        // Stop errors are logged and swallowed the same way, so the rest of
                        // teardown still runs.
                        serviceProxy?.Stop();
                        logger?.LogVerbose("Stop called");
                    }
                    catch (Exception e)
                    {
                        logger?.LogError("Exception while calling stop", e);
                    }
                    
                    _serviceProxyDictionary.Remove(InstanceName);
                }
                if (_signerServiceProxyDictionary.TryGetValue(InstanceName, out var signerServiceProxy))
                {
                    ((ServiceProxyBase)signerServiceProxy)?.Stop();
                    _signerServiceProxyDictionary.Remove(InstanceName);
                }
                // Removed after the proxies are stopped. From here on, Instance and the client
                // getters report the name as not initialized.
                _configurationDictionary.Remove(InstanceName);

                if (_diagnoseProviderDictionary.TryGetValue(InstanceName, out var diagnoseService))
                {
                    diagnoseService?.Dispose();
                    _diagnoseProviderDictionary.Remove(InstanceName);
                }
                // The provider list holds no resources of its own here; only its entry is dropped.
                _diagnoseProvidersDictionary.Remove(InstanceName);

                if (_validationManagerDictionary.TryGetValue(InstanceName, out var validationManager))
                {
                    validationManager?.Dispose();
                    _validationManagerDictionary.Remove(InstanceName);
                }
                if (_secureElementStoreDictionary.TryGetValue(InstanceName, out var secureElementStore))
                {
                    secureElementStore?.Dispose();
                    _secureElementStoreDictionary.Remove(InstanceName);
                }

                if (_transactionManagerDictionary.TryGetValue(InstanceName, out var transactionManager))
                {
                    transactionManager?.Dispose();
                    _transactionManagerDictionary.Remove(InstanceName);
                }
                // The bag store, like the validator, chain cache and session store further down,
                // is only removed from its dictionary and is not disposed.
                _signRequestBagStoreDictionary.Remove(InstanceName);

                if (_sessionManagerDictionary.TryGetValue(InstanceName, out var sessionManager))
                {
                    sessionManager?.Dispose();
                    _sessionManagerDictionary.Remove(InstanceName);
                }
                
                // Both clients are cast to IDisposable before disposal. An implementation that
                // lacks the interface would make the cast throw InvalidCastException.
                if (_sessionClientDictionary.TryGetValue(InstanceName, out var sessionClient))
                {
                    ((IDisposable)sessionClient)?.Dispose();
                    _sessionClientDictionary.Remove(InstanceName);
                }

                if (_transactionClientDictionary.TryGetValue(InstanceName, out var transactionClient))
                {
                    ((IDisposable)transactionClient)?.Dispose();
                    _transactionClientDictionary.Remove(InstanceName);
                }
                

                if (_dataManagerDictionary.TryGetValue(InstanceName, out var dataManager))
                {
                    dataManager?.Dispose();
                    _dataManagerDictionary.Remove(InstanceName);
                }

                _certificateValidatorDictionary.Remove(InstanceName);
                _chainCacheDictionary.Remove(InstanceName);
                _sessionStoreDictionary.Remove(InstanceName);
                // Released after every manager and client that was built on it.
                if (_invocationServiceDictionary.TryGetValue(InstanceName, out var invocationService))
                {
                    invocationService?.Dispose();
                    _invocationServiceDictionary.Remove(InstanceName);
                }
                ((IDisposable)logger)?.Dispose();
                // The logger, disposed just above, was kept until now so every earlier step could
                // still log. Its entry is removed before the logging service it writes through is
                // disposed.
                _loggerDictionary.Remove(InstanceName);
                // The logging service, started first during initialization, is disposed last.
                if (_loggingServiceDictionary.TryGetValue(InstanceName, out var loggingService))
                {
                    loggingService?.Dispose();
                    _loggingServiceDictionary.Remove(InstanceName);
                }
            }

            // Set even when the guard skipped teardown, so this handle can never tear down a later
            // initialization of its name.
            _disposed = true;
        }
    }
}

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
using Nl.Lanmero.Cid.Sdk.Desktop.Gateway;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace Nl.Lanmero.Cid.Client.Sdk.Desktop
{
    /// <summary>
    ///     Instance Manager for the desktop client package.
    /// </summary>
    public class InstanceManager : IInstanceManager, IDisposable
    {
        #region Private fields
        /// <summary>
        ///     The lock.
        /// </summary>
        private static readonly object Lock = new object();

        /// <summary>
        ///     The serviceproxy.
        /// </summary>
        private static ServiceProxy _serviceProxy;

        /// <summary>
        ///     The session manager.
        /// </summary>
        private static SessionManager _sessionManager;
        #endregion

        #region Internal fields

        /// <summary>
        ///     TOKEN_1 constant for QR Token creator
        /// </summary>
        internal const string TokenProfile1 = "token-1";

        /// <summary>
        ///     TOKEN_2 constant for QR Token creator
        /// </summary>
        internal const string TokenProfile2 = "token-2";

        /// <summary>
        ///     TOKEN_3 constant for QR Token creator
        /// </summary>
        internal const string TokenProfile3 = "token-3";

        /// <summary>
        ///     HASH constant for QR Token creator
        /// </summary>
        internal const string HashProfile1 = "hash-1";

        /// <summary>
        /// These keys link the hash algorithms to the signature validators in Initialize; both
        /// dictionaries must use the same strings.
        /// </summary>
        internal const string Sha1Algorithm = "sha-1";
        internal const string Sha256Algorithm = "sha-256";
        #endregion

        #region Private fields
        /// <summary>
        ///     Gets the invocationservice.
        /// </summary>
        private static InvocationService _invocationService;

        /// <summary>
        ///     The transaction manager.
        /// </summary>
        private static TransactionManager _transactionManager;

        /// <summary>
        ///     The validation manager.
        /// </summary>
        private static ValidationManager _validationManager;

        /// <summary>
        ///     The diagnose provider.
        /// </summary>
        private static Core.DiagnoseProvider _diagnoseProvider;

        /// <summary>
        ///     The secure element store.
        /// </summary>
        private static SecureElementStore _secureElementStore;

        /// <summary>
        ///     The Configuration.
        /// </summary>
        private static Configuration _configuration;

        /// <summary>
        ///     The logger service.
        /// </summary>
        private static InvocationService _loggingService;

        /// <summary>
        /// indicates if the class has been disposed of
        /// </summary>
        private bool _disposed;

        private static IDataManager _dataManager;

        private static IServiceProxyFactory _serviceProxyFactory;

        private static ISessionStore _sessionStore;

        private static ISignRequestBagStore _signRequestBagStore;

        private static ICertificateValidator _certificateValidator;

        private static List<Core.Diagnose.IDiagnoseProvider> _coreDiagnoseProviders;

        private static IChainCache _chainCache;
        private InstanceManager() { }

        /// <summary>
        ///     The logger.
        /// </summary>
        private static ILogger _logger;
        private static IEnabler _enabler;
        #endregion

        #region Initialization

        /// <summary>
        ///     Initialize the InstanceManager once.
        /// </summary>
        /// <param name="configuration">The Configuration</param>
        /// <param name="enabler"> enabler</param>
        /// <exception cref="ArgumentException">The configured log target is unknown.</exception>
        /// <exception cref="InvocationException">The instance manager is allready initialized.</exception>
        public static void Initialize(Configuration configuration, object enabler = null)
        {
            // Double-checked lock: the outer test skips the lock once initialized, and the inner
            // test stops a second thread that waited on the lock from initializing again.
            if (_configuration == null)
            {
                lock (Lock)
                {
                    if (_configuration == null)
                    {
                        // One id tags the start log line, the card-store cache load and the proxy
                        // start, so all three can be matched up in the logs.
                        var invocationId = Guid.NewGuid();

                        //Create invocation service and start the loggingTask

                        _loggingService = new InvocationService();
                        // The logging service must run before a logger is built on it, because the
                        // file and event loggers both take it as their sink.
                        _loggingService.Start();

                        // Create the logger.
                        switch (configuration.LogTarget)
                        {
                            case LogTarget.File:
                                _logger = new FileLogger(configuration.LogLevel, configuration.LogPath, _loggingService, configuration.LogFilePrefix);
                                break;
                            case LogTarget.Event:
                                _logger = new EventLogger(configuration.LogLevel, _loggingService, configuration.LogEventHandler);
                                break;
                            default:
                                // Reached only for LogTarget values not listed above. Because
                                // _configuration is set last, the manager stays uninitialized
                                // after this throws.
                                throw new ArgumentException($"Unknown LogTarget '{configuration.LogTarget}'");
                        }
                        _logger.LogVerbose($"Start {Assembly.GetExecutingAssembly().GetName().Version}|{invocationId}");

                        //initialize dependencies
                        _sessionStore = new MemorySessionStore();          // keeps a session

                        // This store is replaced again below before any consumer receives it, so
                        // only the second instance is ever used.
                        _signRequestBagStore = new MemorySignRequestBagBagStore();  // keeps the sign request bags
                        _chainCache = new ChainCache();
                        // The validator, the service proxy, the card store and the service proxy
                        // factory all share the same chain cache.
                        _certificateValidator = new DefaultCertificateValidator(configuration.SignatureValidationOptions, _chainCache, configuration.TrustedCertificates);
                        var certificateParser = new DefaultCertificateParser();

                        //Enabler
                        if (enabler == null)
                            _enabler = new EnablerWrapper(false);
                        else
                            _enabler = enabler as IEnabler;
                        //Servicelayery

                        ITokenHashAlgorithm token1AlgorithmSha1 = new Token1Sha1HashAlgorithm();
                        // The SHA-256 entry is also a Token1 algorithm type. Every token assembler
                        // gets the whole dictionary and looks up the algorithm by key.
                        ITokenHashAlgorithm token2AlgorithmSha256 = new Token1Sha256HashAlgorithm();
                        var tokenHashAlgorithms = new Dictionary<string, ITokenHashAlgorithm>();
                        tokenHashAlgorithms.Add(Sha1Algorithm, token1AlgorithmSha1);
                        tokenHashAlgorithms.Add(Sha256Algorithm, token2AlgorithmSha256);

                        // The proxy is only built here; it starts at the end of this method, after
                        // everything that depends on it exists.
                        _serviceProxy = new ServiceProxy(_logger, _chainCache, configuration.EnableCsp, certificateParser, _certificateValidator, _enabler, tokenHashAlgorithms);

                        _invocationService = new InvocationService(_logger);

                        _invocationService.Start();

                        var profileAssemblers = new Dictionary<string, IAssembler>();
                        profileAssemblers.Add(TokenProfile1, new Token1Assembler(tokenHashAlgorithms));
                        profileAssemblers.Add(TokenProfile2, new Token2Assembler(tokenHashAlgorithms));
                        profileAssemblers.Add(TokenProfile3, new Token3Assembler(tokenHashAlgorithms));
                        profileAssemblers.Add(HashProfile1, new Hash1Assembler());

                        var tokenSignatureValidators = new Dictionary<string, ISignatureValidator>();
                        tokenSignatureValidators.Add(Sha1Algorithm, new Sha1SignatureValidator(configuration.SignatureValidationOptions));
                        tokenSignatureValidators.Add(Sha256Algorithm, new Sha256SignatureValidator(configuration.SignatureValidationOptions));

                        _secureElementStore = new SecureElementStore(_serviceProxy, _invocationService, certificateParser, _certificateValidator, _chainCache);
                        // The card-store cache is filled synchronously here, before the proxy has
                        // been started.
                        _secureElementStore.InitializeCache(invocationId);

                        _signRequestBagStore = new MemorySignRequestBagBagStore();  // keeps the sign request bags
                        // The transaction manager and the session manager share one session store,
                        // so a session created by one is visible to the other.
                        _transactionManager = new TransactionManager(_serviceProxy, _invocationService, profileAssemblers, _signRequestBagStore,
                                _sessionStore, _certificateValidator, tokenSignatureValidators, _logger);

                        _validationManager = new ValidationManager(_invocationService, profileAssemblers, _certificateValidator, tokenSignatureValidators, _logger);


                        _serviceProxyFactory = new Nl.Lanmero.Cid.Sdk.SoftCertificate.Gateway.ServiceProxyFactory(_logger, _chainCache, certificateParser, _certificateValidator);

                        _sessionManager = new SessionManager(_serviceProxy, _invocationService, _sessionStore, certificateParser, _chainCache, _certificateValidator, _serviceProxyFactory, _transactionManager, _logger);

                        _coreDiagnoseProviders = new List<Core.Diagnose.IDiagnoseProvider>()
                        {
                            new Core.Diagnose.DiagnoseProvider(_serviceProxy)
                        };

                        _diagnoseProvider = new Core.DiagnoseProvider(_invocationService, _coreDiagnoseProviders);

                        var dataEntryStore = new MemoryDataEntryStore();
                        // There is no proxy for data entries, so DataManager answers them cancelled
                        // with Error through the invocation service.
                        _dataManager = new DataManager(null, _invocationService, null, profileAssemblers, null, null, null, _logger, dataEntryStore, tokenSignatureValidators);

                        // This is set last, so Instance() and the property getters count the
                        // manager as initialized only once every step above has succeeded; if one
                        // throws, the next Initialize call can try again.
                        _configuration = configuration;

                        // The start runs in the background and is not awaited, so Initialize
                        // returns before the proxy has started; Start catches and logs its own
                        // exceptions. The proxy is held in a local, so a Dispose that runs first
                        // leaves the task no null field, and Start after Stop does nothing.
                        var serviceProxy = _serviceProxy;
                        Task.Factory.StartNew(() => serviceProxy.Start(invocationId));
                        return;
                    }

                    // Reached by a thread that passed the outer check but lost the race for the
                    // lock.
                    throw new InvocationException("The instance manager is allready initialized.");
                }
            }

            throw new InvocationException("The instance manager is allready initialized.");
        }

        /// <summary>
        ///     Creates a new instance of the instancemanager if it is initialized.
        /// </summary>
        /// <returns>
        ///     <see cref="IInstanceManager" />
        /// </returns>
        /// <exception cref="InvocationException">If thrown when the instance manager is not initialized.  </exception>
        public static IInstanceManager Instance()
        {
            // Each call returns a new wrapper object, but all of them share the same static
            // services.
            if (_configuration == null)
            {
                throw new InvocationException("The instance manager is not initialized.");
            }

            // The wrapper has no state of its own apart from its disposed flag.
            return new InstanceManager();
        }
        #endregion

        #region Public Properties

        /// <summary>
        ///     Gets the session manager.
        /// </summary>
        /// <exception cref="InvocationException">
        ///     If thrown when the instance manager is not initialized.
        /// </exception>
        public ISessionManager SessionManager
        {
            get
            {
                if (_configuration == null)
                {
                    throw new InvocationException("The instance manager is not initialized.");
                }

                return _sessionManager;
            }
        }


        /// <summary>
        ///     Gets the data manager.
        /// </summary>
        /// <exception cref="InvocationException">
        ///     If thrown when the instance manager is not initialized.
        /// </exception>
        public IDataManager DataManager
        {
            get
            {
                if (_configuration == null)
                {
                    throw new InvocationException("The instance manager is not initialized.");
                }

                return _dataManager;
            }
        }

        /// <summary>
        ///     Gets the transaction manager.
        /// </summary>
        /// <exception cref="InvocationException">
        ///     If thrown when the instance manager is not initialized.
        /// </exception>
        public ITransactionManager TransactionManager
        {
            get
            {
                if (_configuration == null)
                {
                    throw new InvocationException("The instance manager is not initialized.");
                }

                return _transactionManager;
            }
        }

        /// <summary>
        ///     Gets the validation manager.
        /// </summary>
        /// <exception cref="InvocationException">
        ///     If thrown when the instance manager is not initialized.
        /// </exception>
        public IValidationManager ValidationManager
        {
            get
            {
                if (_configuration == null)
                {
                    throw new InvocationException("The instance manager is not initialized.");
                }

                return _validationManager;
            }
        }

        /// <summary>
        ///     Gets the secure element store.
        /// </summary>
        /// <exception cref="InvocationException">
        ///     If thrown when the instance manager is not initialized.
        /// </exception>
        public ISecureElementStore SecureElementStore
        {
            get
            {
                if (_configuration == null)
                {
                    throw new InvocationException("The instance manager is not initialized.");
                }

                return _secureElementStore;
            }
        }

        public string Version => Assembly.GetAssembly(GetType()).GetName().Version.ToString();

        /// <summary>
        ///     Gets the diagnose provider.
        /// </summary>
        /// <exception cref="InvocationException">
        ///     If thrown when the instance manager is not initialized.
        /// </exception>
        public IDiagnoseProvider DiagnoseProvider
        {
            get
            {
                if (_configuration == null)
                {
                    throw new InvocationException("The instance manager is not initialized.");
                }

                return _diagnoseProvider;
            }
        }
        #endregion

        #region Destroy

        /// <summary>
        ///     Destroy the InstanceManager and the associated traces.
        /// </summary>
        /// <seealso cref="IDisposable" />
        public void Dispose()
        {
            // Disposing any one wrapper tears down the shared static services for every wrapper.
            // After that, _configuration is null and Initialize can be called again.
            if (_configuration != null)
            {
                lock (Lock)
                {
                    if (_configuration != null)
                    {
                        // Dispose of unmanaged resources.
                        Dispose(true);

                        // Suppressed finalization.
                        GC.SuppressFinalize(this);
                    }
                }
            }
        }

        /// <summary>
        ///     Destroy the InstanceManager and the associated traces.
        /// </summary>
        /// <seealso cref="IDisposable" />
        private void Dispose(bool disposing)
        {
            // _disposed belongs to this instance, so a second wrapper still runs this method; the
            // outer check on _configuration is what prevents a second teardown.
            if (_disposed) return;

            if (!disposing) return;
            //we call the logger first ,to avoid disposed exceptions
            _logger?.Dispose();
            _invocationService?.Dispose();
            // The proxy is stopped, not disposed. It is stopped after the invocation service that
            // queues work for it has been disposed.
            _serviceProxy?.Stop();
            _transactionManager?.Dispose();
            _validationManager?.Dispose();
            _diagnoseProvider?.Dispose();
            _sessionManager?.Dispose();
            _secureElementStore?.Dispose();
            // The logging service goes last because the logger wrote through it.
            _loggingService?.Dispose();

            _enabler = null;

            _serviceProxy = null;
            _sessionManager = null;
            _invocationService = null;
            _transactionManager = null;
            _validationManager = null;
            _diagnoseProvider = null;
            // Clearing this resets the guard, so getters throw again and Initialize becomes
            // possible again. _logger, _dataManager, _chainCache and _serviceProxyFactory are left
            // as they are and are overwritten by the next Initialize.
            _configuration = null;
            _sessionStore = null;
            _signRequestBagStore = null;
            _certificateValidator = null;

            _coreDiagnoseProviders = null;

            _loggingService = null;

            _disposed = true;
        }
        #endregion
    }
}

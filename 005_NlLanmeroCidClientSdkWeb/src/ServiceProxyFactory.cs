/*
 * Creates and starts service proxies for named environments, picking the proxy type from each
 * environment's protocol and giving every proxy the same certificate, validation and group
 * settings taken in the constructor. Each built proxy is registered with the diagnose provider,
 * started under a new transaction Guid and kept in a list so that Dispose can later stop all of
 * them.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

using Nl.Lanmero.Cid.Client.Sdk.Core.Caching;
using Nl.Lanmero.Cid.Client.Sdk.Core.Diagnose;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;
using Nl.Lanmero.Cid.Client.Sdk.Core.Validators;
using Nl.Lanmero.Cid.Client.Sdk.Options;
using Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest;
using Nl.Lanmero.Cid.Sdk.Web.Gateway.Signal;
using ServiceProxy = Nl.Lanmero.Cid.Sdk.Web.Gateway.Signal.ServiceProxy;

namespace Nl.Lanmero.Cid.Client.Sdk.Web
{
    internal class ServiceProxyFactory : IWebServiceProxyFactory
    {
        private readonly ILogger _logger;
        private readonly string _applicationName;
        private readonly ICertificateValidator _certificateValidator;
        private readonly IChainCache _chainCache;
        private readonly Guid _groupId;
        private readonly RevocationValidationType _revocationValidationType;
        private Dictionary<string, Environment> _environments;
        private Core.Diagnose.IDiagnoseProvider _diagnoseProvider;
        private readonly X509Certificate2 _certificate;
        private readonly bool _enableCsp;
        /// <summary>
        /// Grows by one entry for every successful Construct call and is never trimmed, so asking
        /// twice for the same environment code yields two separate tracked proxies.
        /// </summary>
        private readonly List<IServiceProxy> _serviceProxies = new List<IServiceProxy>();

        internal ServiceProxyFactory(ILogger logger,
                                     string applicationName,
                                     ICertificateValidator certificateValidator,
                                     IChainCache chainCache,
                                     RevocationValidationType revocationValidationType,
                                     Guid groupId,
                                     Dictionary<string, Environment> environments,
                                     Core.Diagnose.IDiagnoseProvider diagnoseProvider,
                                     X509Certificate2 certificate,
                                     bool enableCsp)
        {
            _logger = logger;
            _applicationName = applicationName;
            _certificateValidator = certificateValidator;
            _chainCache = chainCache;
            _groupId = groupId;
            _revocationValidationType = revocationValidationType;
            _environments = environments;
            _diagnoseProvider = diagnoseProvider;
            _certificate = certificate;
            _enableCsp = enableCsp;
        }

        public IServiceProxy Construct(string environmentCode)
        {
            // A new Guid is made on every call, so no two proxies start under the same transaction
            // id.
            Guid clientTransactionGuid = Guid.NewGuid();
            // The indexer throws KeyNotFoundException for an unknown code, and
            // ArgumentNullException for a null one, before anything is logged or created.
            Environment environment = _environments[environmentCode];

            _logger.LogVerbose("Constructing proxy for environment code: " + environmentCode);

            IServiceProxy value;

            // Only SIGNAL gets the real-time proxy; every other protocol value falls through to
            // the REST signer proxy. With CSP the proxy takes the card's certificate itself.
            var certificate = _enableCsp ? null : _certificate;
            if (environment.Protocol == Protocol.SIGNAL)
            {
                value = new ServiceProxy(environment.Url, certificate, _logger, _applicationName, _enableCsp, _certificateValidator, _chainCache, _revocationValidationType, _groupId);
            }
            else
            {
                value = new SignerServiceProxy(environment.Url, certificate, _logger, _applicationName, _enableCsp, _certificateValidator, _chainCache, _revocationValidationType, _groupId);
            }

            // Registration with the diagnose provider happens before Start, but tracking happens
            // after it, so if Start throws, the proxy stays registered for diagnosis yet is not in
            // the list that Dispose stops.
            _diagnoseProvider.Add(value);
            value.Start(clientTransactionGuid);
            _serviceProxies.Add(value);
            return value;
        }

        /// <summary>
        /// Stops proxies in creation order and does not clear the list, so calling it again calls
        /// Stop on the same proxies a second time.
        /// </summary>
        internal void Dispose()
        {
            foreach (IServiceProxy serviceProxy in _serviceProxies)
            {
                // Each Stop is wrapped on its own so one failing proxy is logged and the loop
                // still stops the remaining ones; no exception leaves Dispose.
                try
                {
                    _logger.LogVerbose("Calling serviceproxy stop from factory.");
                    serviceProxy.Stop();
                    _logger.LogVerbose("Serviceproxy stopped from factory.");
                }
                catch (Exception ex)
                {
                    _logger.LogError("Error while stopping serviceproxy.", ex);
                }
            }
        }
    }
}

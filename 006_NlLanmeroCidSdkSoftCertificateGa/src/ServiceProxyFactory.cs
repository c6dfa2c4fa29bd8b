/*
 * Builds soft-certificate ServiceProxy instances, passing each one the logger, chain cache,
 * certificate parser and validator this factory received. All proxies from one factory therefore
 * share one chain cache instance.
 */
using Nl.Lanmero.Cid.Client.Sdk.Core.Caching;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;
using Nl.Lanmero.Cid.Client.Sdk.Core.Parsers;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;
using Nl.Lanmero.Cid.Client.Sdk.Core.Validators;

namespace Nl.Lanmero.Cid.Sdk.SoftCertificate.Gateway
{
    internal class ServiceProxyFactory : IServiceProxyFactory
    {
        private ILogger _logger;
        private IChainCache _chainCache;
        private ICertificateParser _certificateParser;
        private ICertificateValidator _certificateValidator;

        public ServiceProxyFactory(ILogger logger, IChainCache chainCache, ICertificateParser certificateParser, ICertificateValidator certificateValidator)
        {
            _logger = logger;
            _chainCache = chainCache;
            _certificateParser = certificateParser;
            _certificateValidator = certificateValidator;
        }

        public IServiceProxy Construct()
        {
            // Each call returns a new proxy with its own session state and no session open.
            return new ServiceProxy(_logger, _chainCache, _certificateParser, _certificateValidator);
        }
    }
}

/*
 * Gathers diagnose entries from every proxy added to it into one shared dictionary. Proxies can be
 * added while a diagnose runs, since the list is only locked for adding and for taking a copy.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core.Diagnose
{
    using System;
    using System.Collections.Generic;
    using Types;

    /// <summary>
    /// Collects the diagnose entries of its proxies. Each proxy answers in its own try, so one that
    /// throws does not keep the others out.
    /// </summary>
    internal class DiagnoseProvider : IDiagnoseProvider
    {
        private readonly List<IServiceProxy> _serviceProxies = new List<IServiceProxy>();

        public DiagnoseProvider()
        {
        }

        public DiagnoseProvider(IServiceProxy serviceProxy)
        {
            Add(serviceProxy);
        }

        public void Add(IServiceProxy serviceProxy)
        {
            lock (_serviceProxies)
            {
                _serviceProxies.Add(serviceProxy);
            }
        }

        public void ProvideDiagnose(Dictionary<string, object> dictionary)
        {
            IServiceProxy[] serviceProxies;
            lock (_serviceProxies)
            {
                // The proxies are called on a copy outside the lock, so a slow proxy does not hold
                // up Add.
                serviceProxies = _serviceProxies.ToArray();
            }

            foreach (var serviceProxy in serviceProxies)
            {
                try
                {
                    serviceProxy.ProvideDiagnose(dictionary);
                }
                catch (Exception exception)
                {
                    // The failure is recorded under the proxy's type name; a second failing proxy
                    // of the same type overwrites the first.
                    dictionary[$"{serviceProxy.GetType().FullName} error"] = exception.Message;
                }
            }
        }
    }
}

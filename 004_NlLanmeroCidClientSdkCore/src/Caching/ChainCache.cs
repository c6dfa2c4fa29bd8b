using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Caching
{
    /// <summary>
    /// Provides a private cache for temporary chains build by this SDK
    /// </summary>
    internal class ChainCache : IChainCache
    {
        private readonly object _syncLock = new object();
        /// <summary>
        /// Chains are keyed by the issuer distinguished name, so two certificates from the same
        /// issuer share one entry, and the first registered chain wins.
        /// </summary>
        private readonly Dictionary<string, IEnumerable<X509Certificate2>> _chains;

        /// <summary>
        /// Constructor of ChainCache. Starts with the chains returned by Load.
        /// </summary>
        internal ChainCache()
        {
            // Load returns an empty dictionary, so each instance starts with no chains and forgets
            // them when it is discarded.
            _chains = Load();
        }

        /// <summary>
        /// The lookup uses the certificate's issuer, not its subject, which matches the key used by
        /// every RegisterChainFor overload.
        /// </summary>
        public bool ContainsChainFor(X509Certificate2 certificate)
        {
            // Is the issuer key within the dictionary?
            lock (_syncLock)
                return _chains.ContainsKey(certificate.Issuer);
        }

        /// <summary>
        /// Parsing raw bytes throws on malformed certificate data instead of returning false.
        /// </summary>
        public bool ContainsChainFor(byte[] rawCertificate)
        {
            // Turn into X509Certificate2 instance to proceed
            var certificate = new X509Certificate2(rawCertificate);
            return ContainsChainFor(certificate);
        }

        public IEnumerable<X509Certificate2> GetChainFor(string issuer)
        {
            // Is there such a chain
            IEnumerable<X509Certificate2> rawChain = null;
            // A null or empty issuer never matches and yields null, the same result as an unknown
            // issuer.
            if (!string.IsNullOrEmpty(issuer))
                lock (_syncLock)
                    _chains.TryGetValue(issuer, out rawChain);
            return rawChain;
        }

        public void RegisterChainFor(string rawCertificate, IEnumerable<string> rawChain)
        {
            // Convert to X509 certificate and add
            var certificate = new X509Certificate2(Convert.FromBase64String(rawCertificate));

            // The dictionary is only read inside the lock, so two callers cannot both add the same
            // key and no reader sees it while it changes.
            var issuer = certificate.Issuer;
            if (string.IsNullOrEmpty(issuer))
                return;

            // Start the critical section, a collection will be modified at this point.
            lock (_syncLock)
            {
                // Add new entry to the dictionary
                if (!_chains.ContainsKey(issuer))
                {
                    // Every entry of rawChain must be valid base64 DER data; a bad entry throws
                    // before anything is added.
                    _chains.Add(issuer, ToChain(rawChain));
                    Persist(_chains);
                }
            }
        }

        public void RegisterChainFor(byte[] rawCertificate, IEnumerable<byte[]> rawChain)
        {
            // Convert to X509 certificate and add
            var certificate = new X509Certificate2(rawCertificate);

            // Save the certificate with the values from the dictionary
            var issuer = certificate.Issuer;
            // Same early exit as the string overload: an empty issuer leaves the cache untouched.
            if (string.IsNullOrEmpty(issuer))
                return;

            // There is no key yet, so create a new one
            // Start the critical section, a collection will be modified at this point.
            lock (_syncLock)
            {
                // Add new entry to the dictionary
                if (!_chains.ContainsKey(issuer))
                {
                    // Entries of rawChain must be DER certificate bytes; a bad entry throws and
                    // nothing is added.
                    _chains.Add(issuer, ToChain(rawChain));
                    Persist(_chains);
                }
            }
        }


        public void RegisterChainFor(X509Certificate2 certificate, X509Chain chain)
        {
            // This overload registers the chain elements that the X509Chain built, in the order
            // they appear in ChainElements.
            var issuer = certificate.Issuer;
            if (string.IsNullOrEmpty(issuer))
                return;

            // There is no key yet, so create a new one
            // Start the critical section, a collection will be modified at this point.
            lock (_syncLock)
            {
                // Add new entry to the dictionary
                if (!_chains.ContainsKey(issuer))
                {
                    // The check inside the lock keeps a concurrent registration of the same
                    // issuer from throwing on Add.
                    _chains.Add(issuer, ToChain(chain));
                    Persist(_chains);
                }
            }
        }

        // When certs need to be added N-Layers deep, these certs are in X509 format
        private IEnumerable<X509Certificate2> ToChain(X509Chain inChain)
        {
            // The certificates are copied into a new list, so the stored chain does not depend on
            // the X509Chain object staying alive.
            var chain = new List<X509Certificate2>();
            // Add N-layers to chain
            var enumerator = inChain.ChainElements.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var current = enumerator.Current;
                chain.Add(current.Certificate);
            }

            return chain;
        }

        private IEnumerable<X509Certificate2> ToChain(IEnumerable<string> rawChain)
        {
            // Add N-layers to chain
            var chain = new List<X509Certificate2>();
            foreach (var certificate in rawChain)
            {
                var raw = Convert.FromBase64String(certificate);
                var newCertificate = new X509Certificate2(raw);
                chain.Add(newCertificate);
            }
            return chain;
        }

        /// <summary>
        /// This overload expects RawValue to be base64 certificate data; it throws on a null or
        /// malformed value.
        /// </summary>
        private IEnumerable<X509Certificate2> ToChain(IEnumerable<Certificate> rawChain)
        {
            // Add N-layers to chain
            var chain = new List<X509Certificate2>();
            foreach (var certificate in rawChain)
            {
                var raw = Convert.FromBase64String(certificate.RawValue);
                var newCertificate = new X509Certificate2(raw);
                chain.Add(newCertificate);
            }
            return chain;
        }

        private IEnumerable<X509Certificate2> ToChain(IEnumerable<byte[]> rawChain)
        {
            // Add N-layers to chain
            var chain = new List<X509Certificate2>();
            foreach (var certificate in rawChain)
            {
                var newCertificate = new X509Certificate2(certificate);
                chain.Add(newCertificate);
            }
            return chain;
        }

        /// <summary>
        /// Save all data which has been updated. Chains are kept in memory only.
        /// </summary>
        /// <param name="chains">Collection of chains with an index of the issuer field string</param>
        private static void Persist(Dictionary<string, IEnumerable<X509Certificate2>> chains)
        {
        }

        /// <summary>
        /// Provides the initial collection of chains, which is empty.
        /// </summary>
        /// <returns>Dictionary with certificate chains including their parents.</returns>
        private Dictionary<string, IEnumerable<X509Certificate2>> Load()
        {
            return new Dictionary<string, IEnumerable<X509Certificate2>>();
        }
    }
}

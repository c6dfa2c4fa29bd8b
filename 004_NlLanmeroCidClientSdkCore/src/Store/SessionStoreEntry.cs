/*
 * Bundles what is kept per session: its Id, its service proxy, its secure element and a
 * certificate warnings cache. Both constructors create the cache, so it is never null, while
 * SecureElement starts unset in both.
 */
using System;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Store
{
    internal class SessionStoreEntry
    {
        #region Constructors
        /// <summary>
        /// Leaves Id as Guid.Empty and the proxy null until they are set through the properties.
        /// </summary>
        public SessionStoreEntry()
        {
            CertificateWarningsCache = new CertificateWarningsCache();
        }

        /// <summary>
        /// Initializes a new instance of the sessionStoreEntry class.
        /// </summary>
        public SessionStoreEntry(Guid sessionId, IServiceProxy serviceProxy)
        {
            Id = sessionId;
            ServiceProxy = serviceProxy;
            CertificateWarningsCache = new CertificateWarningsCache();
        }
        #endregion
        #region Properties
        internal Guid Id { get; set; }
        internal IServiceProxy ServiceProxy { get; set; }
        internal SecureElement SecureElement { get; set; }
        internal CertificateWarningsCache CertificateWarningsCache { get; }
        #endregion
    }
}

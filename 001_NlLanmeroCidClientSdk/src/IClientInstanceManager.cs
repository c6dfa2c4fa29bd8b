/*
 * Internal disposable holder that exposes one session client and one transaction client.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    interface IClientInstanceManager : IDisposable
    {
        ISessionClient SessionClient { get; }

        ITransactionClient TransactionClient { get; }
    }
}

/*
 * Top-level disposable entry point that exposes the session, transaction, validation,
 * secure-element, diagnose and data managers, plus a version string.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public interface IInstanceManager : IDisposable
    {
        ISessionManager SessionManager { get; }

        ITransactionManager TransactionManager { get; }

        IValidationManager ValidationManager { get; }

        ISecureElementStore SecureElementStore { get; }

        IDiagnoseProvider DiagnoseProvider { get; }

        IDataManager DataManager { get; }

        string Version { get; }
    }
}

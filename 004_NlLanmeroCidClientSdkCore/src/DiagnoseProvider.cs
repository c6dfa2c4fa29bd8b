/*
 * Gathers diagnostic data from a list of core providers and reports it through the
 * DiagnoseInformationRetrieved event. RequestDiagnoseInformation wraps the handler in a command
 * and passes itself as the execution info. Because CanExecute is always true and the mode is
 * Multithreaded, the command runs on a thread pool thread. The event is therefore raised on that
 * thread, not on the caller's. Dispose only sets a flag: later requests throw, and a command
 * already in flight returns without raising the event.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
    using Nl.Lanmero.Cid.Client.Sdk.Core.Commands;
    using Nl.Lanmero.Cid.Client.Sdk.Core.Diagnose;
    using System.Collections.Generic;

    internal sealed class DiagnoseProvider : Sdk.IDiagnoseProvider, Types.IExecutionInfo
    {
        private readonly InvocationService _invocationService;
        private readonly List<Diagnose.IDiagnoseProvider> _coreDiagnoseProviders;
        private bool _disposed;

        internal DiagnoseProvider(InvocationService invocationService, List<Diagnose.IDiagnoseProvider> coreDiagnoseProviders)
        {
            this._invocationService = invocationService;
            this._coreDiagnoseProviders = coreDiagnoseProviders;
        }

        public event DiagnoseInformationRetrievedEventHandler DiagnoseInformationRetrieved;

        public void RequestDiagnoseInformation()
        {
            if (this._disposed)
            {
                throw new InvocationException("This object is disposed.");
            }
            RetrieveDiagnoseInformationCommand command = new RetrieveDiagnoseInformationCommand(RetrieveDiagnoseInformationCommandHandler);
            // If a provider throws, the invocation service catches it and moves the command to its
            // wait queue. About 15 or more seconds later it runs again and starts from a fresh,
            // empty dictionary.
            this._invocationService.Execute(command, this);
        }

        private void RetrieveDiagnoseInformationCommandHandler(RetrieveDiagnoseInformationCommand command)
        {
            if (this._disposed)
            {
                // A request made before Dispose but handled after it finishes without raising the
                // event.
                return;
            }
            var diagnoseInformation = new Dictionary<string, object>();
            // Providers run in list order and all write into the same dictionary, so later
            // providers see the entries of earlier ones.
            foreach (Diagnose.IDiagnoseProvider provider in this._coreDiagnoseProviders)
                provider.ProvideDiagnose(diagnoseInformation);
            this.DiagnoseInformationRetrieved?.Invoke(this, new DiagnoseInformationRetrievedEventArgs(diagnoseInformation));
        }


        public void Dispose()
        {
            this._disposed = true;
        }

        public bool CanExecute { get { return true; } }

        public ExecutionMode ExecutionMode { get { return ExecutionMode.Multithreaded; } }
    }
}

/*
 * Shared base for services that report whether they can execute and in which mode.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    internal interface IExecutionInfo
    {
        bool CanExecute { get; }

        ExecutionMode ExecutionMode { get; }
    }
}

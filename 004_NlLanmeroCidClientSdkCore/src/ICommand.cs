/*
 * Executable unit of work tagged with a settable invocation Guid.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
    using System;

    internal interface ICommand
    {
        Guid InvocationId { get; set; }

        void Execute();
    }
}

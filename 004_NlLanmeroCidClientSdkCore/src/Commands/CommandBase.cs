using System;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Commands
{
    /// <summary>
    /// Base of every command. A command built without an id gets a new InvocationId, which ties it
    /// to the events it brings back.
    /// </summary>
    internal abstract class CommandBase : ICommand
    {
        protected CommandBase()
        {
            InvocationId = Guid.NewGuid();
        }

        protected CommandBase(Guid invocationId)
        {
            InvocationId = invocationId;
        }

        public Guid InvocationId { get; set; }

        public abstract void Execute();
    }
}

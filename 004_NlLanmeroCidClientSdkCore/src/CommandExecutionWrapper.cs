namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
    using System;
    using Types;

    /// <summary>
    /// A queued command with the service that decides when and how it runs. Enqueued is reset on
    /// every wait, and a waiting command is retried 15 s after it. Nothing gives a command a
    /// lifetime, so it never expires.
    /// </summary>
    internal class CommandExecutionWrapper
    {
        public CommandExecutionWrapper(ICommand command, IExecutionInfo executionInfo)
        {
            Command = command;
            ExecutionInfo = executionInfo;
            Enqueued = DateTime.UtcNow;
        }

        public ICommand Command { get; }

        public IExecutionInfo ExecutionInfo { get; }

        public DateTime Enqueued { get; set; }

        public bool Expired => false;
    }
}

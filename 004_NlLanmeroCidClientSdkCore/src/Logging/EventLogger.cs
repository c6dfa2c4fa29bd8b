/*
 * Turns error and verbose messages into LogCommand objects and runs them through an
 * InvocationService, passing the logger itself as the execution info, which is always executable
 * and single-threaded. Each command carries SendLogEvent as its callback, and that callback raises
 * the handler only when the entry's level passes the configured LogLevel.
 */
using System;
using Nl.Lanmero.Cid.Client.Sdk.Core.Commands;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Logging
{
    internal class EventLogger : ILogger, IDisposable, IExecutionInfo
    {
        #region Fields

        private readonly InvocationService _invocationService;

        /// <summary>
        /// Public and mutable, so the handler can be swapped after construction. When it is null,
        /// entries still pass the level check but nothing is raised.
        /// </summary>
        public LogEventHandler _logEventHandler;

        #endregion

        #region Constructor

        internal EventLogger(LogLevel logLevel, InvocationService invocationService, LogEventHandler logEventHandler)
        {
            LogLevel = logLevel;
            _invocationService = invocationService;
            _logEventHandler = logEventHandler;
        }

        #endregion

        #region ILogger implementation

        public void LogError(string message)
        {
            var command = new LogCommand(new LogEntry(message, LogLevel.Error), SendLogEvent);
            _invocationService.Execute(command, this);
        }

        public void LogError(string message, Exception exception)
        {
            var command = new LogCommand(new LogEntry(message, LogLevel.Error){Exception = exception}, SendLogEvent);
            _invocationService.Execute(command, this);
        }

        public void LogVerbose(string message)
        {
            var command = new LogCommand(new LogEntry(message, LogLevel.Verbose), SendLogEvent);
            _invocationService.Execute(command, this);
        }

        #endregion

        #region Properties
        public LogLevel LogLevel { get; }
        #endregion

        #region IExecutionInfo implementation

        public bool CanExecute => true;

        public ExecutionMode ExecutionMode => ExecutionMode.SingleThreaded;

        /// <summary>
        /// The logger owns the InvocationService and disposes it here. The null-conditional call
        /// lets a logger built with a null service still be disposed.
        /// </summary>
        public void Dispose()
        {
            _invocationService?.Dispose();
            GC.SuppressFinalize(this);
        }

        private void SendLogEvent(LogCommand command)
        {
            // Compares enum values, so an entry passes when its level is not above the configured
            // one. Which of Error and Verbose get through depends on how LogLevel orders them.
            if (LogLevel >= command.Entry.LogLevel)
            {
                _logEventHandler?.Invoke(this, new LogEventArgs(command.Instant, command.Entry.LogLevel, command.Entry.Message));
            }
        }

        #endregion
    }
}

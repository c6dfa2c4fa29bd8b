/*
 * Each log call wraps a LogEntry in a LogCommand whose handler is Write, and passes it to the
 * InvocationService with this logger as execution info, which reports single-threaded mode and
 * always allows execution. Write then filters by level and appends one pipe-separated line through
 * LoggerBase.
 */
using System;
using Nl.Lanmero.Cid.Client.Sdk.Core.Commands;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Logging
{
    internal class FileLogger : LoggerBase, ILogger, IExecutionInfo
    {
        public FileLogger(LogLevel logLevel, string logPath, InvocationService invocationService, string logFilePrefix = "")
            : base(logLevel, LogTarget.Event, logPath, invocationService, logFilePrefix)
        {
        }

        public override string LogFileName => LogFilePrefix + "Nl.Lanmero.Cid.Client.Sdk.log";

        public void LogError(string message)
        {
            var command = new LogCommand(new LogEntry(message, LogLevel.Error), Write);
            InvocationService.Execute(command, this);
        }

        public void LogError(string message, Exception exception)
        {
            var command = new LogCommand(new LogEntry(message, LogLevel.Error) { Exception = exception }, Write);
            InvocationService.Execute(command, this);
        }

        public void LogVerbose(string message)
        {
            var command = new LogCommand(new LogEntry(message, LogLevel.Verbose), Write);
            InvocationService.Execute(command, this);
        }

        private void Write(LogCommand command)
        {
            // An entry is written only when the logger's LogLevel is at or above the entry's level
            // in the enum's numeric order.
            if (LogLevel >= command.Entry.LogLevel)
            {
                // The fields are the command's ISO 8601 round-trip time, the level, the message,
                // and an exception part that is empty when no exception is set.
                var message = $"{command.Instant.ToString("o")}|{command.Entry.LogLevel}|{command.Entry.Message}|{command.Entry.Exception?.Normalize()}";
                AppendMessage(message);
            }
        }

        public bool CanExecute => true;

        public ExecutionMode ExecutionMode => ExecutionMode.SingleThreaded;
    }
}

/*
 * Writes error and verbose messages to a log file as pipe-separated lines. Each public method
 * wraps a LogEntry in a LogCommand whose callback is Write. It then hands that command to
 * InvocationService, passing this logger as the execution info.
 */
using System;
using Nl.Lanmero.Cid.Client.Sdk.Core.Commands;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Logging;

internal class Logger : LoggerBase, ILogger, IExecutionInfo
{
    public Logger(LogLevel logLevel, LogTarget logTarget, string logPath, InvocationService invocationService, string logFilePrefix = "")
        : base(logLevel, logTarget, logPath, invocationService, logFilePrefix)
    {
    }

    public void LogError(string message)
    {
        var command = new LogCommand(new LogEntry(message, LogLevel.Error), Write);
        InvocationService.Execute(command, this);
    }

    public void LogError(string message, Exception exception)
    {
        var command = new LogCommand(new LogEntry(message, LogLevel.Error) { Exception = exception },Write);
        InvocationService.Execute(command, this);
    }

    public void LogVerbose(string message)
    {
        var command = new LogCommand(new LogEntry(message, LogLevel.Verbose), Write);
        InvocationService.Execute(command, this);
    }
    
    private void Write(LogCommand command)
    {
        // An entry is written only when the configured LogLevel compares at or above its own
        // level. The line holds the command's Instant in round-trip (o) format, then the level,
        // the message and the normalized exception. When no exception is set, the last field is
        // empty.
        if (LogLevel >= command.Entry.LogLevel)
            AppendMessage($"{command.Instant:o}|{command.Entry.LogLevel}|{command.Entry.Message}|{command.Entry.Exception?.Normalize()}");
    }

    public override string LogFileName => LogFilePrefix + "Nl.Lanmero.Cid.Client.Sdk.log";

    public bool CanExecute => true;
    public ExecutionMode ExecutionMode => ExecutionMode.SingleThreaded;
}

/*
 * Writes timing records for invocations, events, fractions and boundaries to their own log file.
 * Each method formats its line up front and wraps it in a Critical LogEntry and LogCommand. It
 * hands that command to InvocationService, and Write appends the preformatted text.
 */
using System;
using Nl.Lanmero.Cid.Client.Sdk.Core.Commands;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Logging;

internal interface ITimingLogger : IDisposable
{
    void LogInvocation(string methodName, Guid entityId, Guid invocationId);
    void LogEvent(string eventName, Guid entityId, Guid invocationId);
    void LogFraction(string methodName, string fractionName, Guid invocationId, string span);
    void LogBoundary(string boundaryName, Guid invocationId, string span);
}

internal class TimingLogger : LoggerBase, ITimingLogger, IExecutionInfo
{
    /// <summary>
    /// The header is the first pipe-separated field and tells the four record kinds apart.
    /// </summary>
    const string InvocationHeader = "Invoke";
    const string EventHeader = "Event";
    const string BoundaryHeader = "Boundary";
    const string FractionHeader = "Fraction";

    public TimingLogger(LogLevel logLevel, LogTarget logTarget, string logPath, InvocationService invocationService, string logFilePrefix = "")
        : base(logLevel, logTarget, logPath, invocationService, logFilePrefix)
    {
    }

    public void LogInvocation(string methodName, Guid entityId, Guid invocationId)
    {
        // The UTC timestamp is taken at call time, before the command is handed to
        // InvocationService.
        var command = new LogCommand(new LogEntry($"{InvocationHeader}|{methodName}|{entityId}|{invocationId}|{DateTime.UtcNow:o}", LogLevel.Critical), Write);
        InvocationService.Execute(command, this);
    }

    public void LogEvent(string eventName, Guid entityId, Guid invocationId)
    {
        var command = new LogCommand(new LogEntry($"{EventHeader}|{eventName}|{entityId}|{invocationId}|{DateTime.UtcNow:o}", LogLevel.Critical), Write);
        InvocationService.Execute(command, this);
    }

    public void LogFraction(string componentName, string fractionName, Guid invocationId, string span)
    {
        // Fraction and boundary lines end with the caller's span string instead of a timestamp,
        // and carry no entity id.
        var command = new LogCommand(new LogEntry($"{FractionHeader}|{componentName}|{fractionName}|{invocationId}|{span}", LogLevel.Critical), Write);
        InvocationService.Execute(command, this);
    }

    public void LogBoundary(string boundaryName, Guid invocationId, string span)
    {
        var command = new LogCommand(new LogEntry($"{BoundaryHeader}|{boundaryName}|{invocationId}|{span}", LogLevel.Critical), Write);
        InvocationService.Execute(command, this);
    }

    public override string LogFileName => LogFilePrefix + "Nl.Lanmero.Cid.Client.Sdk.Timing.log";

    /// <summary>
    /// Unlike Logger.Write, no instant or level is added. Every timing entry is Critical, so it is
    /// dropped only when the configured LogLevel compares below Critical.
    /// </summary>
    private void Write(LogCommand command)
    {
        if (LogLevel >= command.Entry.LogLevel)
            AppendMessage(command.Entry.Message ?? string.Empty);
    }

    public bool CanExecute => true;
    public ExecutionMode ExecutionMode => ExecutionMode.SingleThreaded;
}

/*
 * Holds one log message with its level; Exception stays null unless it is set after construction,
 * as FileLogger's error overload does.
 */
using System;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Logging
{
    internal class LogEntry
    {
        public LogEntry(string message, LogLevel level)
        {
            this.Message = message;
            this.LogLevel = level;
        }

        public string Message { get; set; }

        public LogLevel LogLevel { get; set; }

        public Exception Exception { get; set; }
    }
}

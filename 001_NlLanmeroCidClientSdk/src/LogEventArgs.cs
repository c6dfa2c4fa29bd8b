/*
 * Event data for one log message with its time and level; the message is fixed at construction,
 * while the time and level stay settable.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(DateTime dateTime, LogLevel logLevel, string message)
        {
            DateTime = dateTime;
            LogLevel = logLevel;
            Message = message;
        }

        public DateTime DateTime { get; set; }

        public LogLevel LogLevel { get; set; }

        public string Message { get; }
    }
}

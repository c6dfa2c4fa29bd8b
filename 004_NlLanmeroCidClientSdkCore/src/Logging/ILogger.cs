/*
 * Disposable logger contract for error and verbose messages, with an optional exception, exposing
 * the active log level.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core.Logging
{
    using System;
    using Types;

    internal interface ILogger
        : IDisposable
    {
        void LogError(string message);
        void LogError(string message, Exception exception);
        void LogVerbose(string message);

        Sdk.LogLevel LogLevel { get; }
    }
}

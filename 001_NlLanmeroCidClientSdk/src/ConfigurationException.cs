/*
 * Exception for configuration problems; all its constructors are internal, so only SDK code can
 * throw it, while callers can still catch it as an ApplicationException.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public sealed class ConfigurationException : ApplicationException
    {
        internal ConfigurationException()
        {
        }

        internal ConfigurationException(string message) : base(message)
        {
            
        }

        internal ConfigurationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}

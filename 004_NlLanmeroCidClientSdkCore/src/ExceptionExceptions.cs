namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
    using System;

    /// <summary>
    /// Extension methods for exception handling.
    /// </summary>
    internal static class ExceptionExceptions
    {
        /// <summary>
        /// Normalizes the exception.
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <returns>A normalized exception.</returns>
        public static Exception Normalize(this Exception exception)
        {
            // Flatten unwraps nested AggregateExceptions into a single level; any other exception
            // is returned unchanged.
            if (exception is AggregateException aggregateException)
            {
                return aggregateException.Flatten();
            }

            return exception;
        }
    }
}

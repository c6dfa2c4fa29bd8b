namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
    using Nl.Lanmero.Cid.Client.Sdk.Core.Commands;
    using System;

    /// <summary>
    /// Exception raised when an invocation cannot be performed.
    /// </summary>
    internal class InvocationException : ApplicationException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InvocationException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public InvocationException(string message) : base(message) { }
    }
}

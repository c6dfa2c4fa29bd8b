/*
 * Event data for a secure element being inserted; it carries only the invocation id and no session
 * id.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    internal delegate void SecureElementInsertedEventHandler(object sender, SecureElementInsertedEventArgs eventArgs);

    internal class SecureElementInsertedEventArgs : EventArgs
    {
        public SecureElementInsertedEventArgs(Guid invocationId)
        {
            InvocationId = invocationId;
        }

        public Guid InvocationId { get; }
    }
}

/*
 * Event data for a secure element becoming ready; like insertion and removal, it carries only the
 * invocation id.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    internal delegate void SecureElementReadyEventHandler(object sender, SecureElementReadyEventArgs eventArgs);

    internal class SecureElementReadyEventArgs : EventArgs
    {
        public SecureElementReadyEventArgs(Guid invocationId)
        {
            InvocationId = invocationId;
        }

        public Guid InvocationId { get; }
    }
}

/*
 * Event data for a secure element being removed, holding just the invocation id and no session id.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    internal delegate void SecureElementRemovedEventHandler(object sender, SecureElementRemovedEventArgs eventArgs);

    internal class SecureElementRemovedEventArgs : EventArgs
    {
        public SecureElementRemovedEventArgs(Guid invocationId)
        {
            InvocationId = invocationId;
        }

        public Guid InvocationId { get; }
    }
}

/*
 * Event data for a cancelled validation, giving the invocation ID and the reason; both are fixed
 * at construction.
 */
using System;
using Nl.Lanmero.Cid.Client.Sdk.Options;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public delegate void ValidationCancelledEventHandler(object sender, ValidationCancelledEventArgs eventArgs);

    public class
        ValidationCancelledEventArgs : EventArgs
    {
        public ValidationCancelledEventArgs(Guid invocationId, ValidationCancelledReason reason)
        {
            InvocationId = invocationId;
            Reason = reason;
        }

        public Guid InvocationId { get; }

        public ValidationCancelledReason Reason { get; }
    }
}

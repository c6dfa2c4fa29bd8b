/*
 * Handler signature taking a sender and plain EventArgs.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
    using System;

    internal delegate void CommandEnqueuedDelegate(object sender, EventArgs arguments);
}

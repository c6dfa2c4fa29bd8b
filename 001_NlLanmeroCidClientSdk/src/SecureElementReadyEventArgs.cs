/*
 * Empty event data signalling that the secure element is ready.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public delegate void SecureElementReadyEventHandler(object sender, SecureElementReadyEventArgs eventArgs);

    public class SecureElementReadyEventArgs : EventArgs {}
}

/*
 * Empty event data signalling that a secure element was removed.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public delegate void SecureElementRemovedEventHandler(object sender, SecureElementRemovedEventArgs eventArgs);

    public class SecureElementRemovedEventArgs : EventArgs {}
}

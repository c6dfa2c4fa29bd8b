/*
 * Event data signalling that a secure element was inserted; it carries no values.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public delegate void SecureElementInsertedEventHandler(object sender, SecureElementInsertedEventArgs eventArgs);

    public class SecureElementInsertedEventArgs : EventArgs {}
}

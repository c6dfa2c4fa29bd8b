namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    /// <summary>
    /// Raised when a transaction has been submitted.
    /// </summary>
    internal delegate void TransactionSubmittedEventHandler(object sender, TransactionSubmittedEventArgs eventArgs);
}

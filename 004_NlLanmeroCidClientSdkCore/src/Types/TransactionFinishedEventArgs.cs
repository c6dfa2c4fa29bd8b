namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    /// <summary>
    /// Raised when a transaction has finished.
    /// </summary>
    internal delegate void TransactionFinishedEventHandler(object sender, TransactionFinishedEventArgs eventArgs);
}

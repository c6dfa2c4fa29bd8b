namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// Events that are triggered on cancellation of a transaction
    /// </summary>
    public delegate void TransactionCancelledEventHandler(object sender, TransactionCancelledEventArgs eventArgs);
}

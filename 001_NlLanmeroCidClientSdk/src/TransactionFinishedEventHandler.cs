namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// Events that are triggered on completion of a transaction
    /// </summary>
    public delegate void TransactionFinishedEventHandler(object sender, TransactionFinishedEventArgs eventArgs);
}

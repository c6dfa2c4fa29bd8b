namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// Events that are triggered when a transaction is fully prepared and submitted to the secure element
    /// </summary>
    public delegate void TransactionSubmittedEventHandler(object sender, TransactionSubmittedEventArgs eventArgs);
}

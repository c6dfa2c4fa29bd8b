namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    /// <summary>
    /// Raised when a single data entry has been retrieved.
    /// </summary>
    internal delegate void DataEntryRetrievedEventHandler(object sender, DataEntryRetrievedEventArgs eventArgs);
}

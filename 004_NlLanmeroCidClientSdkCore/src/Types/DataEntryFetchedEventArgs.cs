namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    /// <summary>
    /// Raised when a single data entry has been fetched.
    /// </summary>
    internal delegate void DataEntryFetchedEventHandler(object sender, DataEntryFetchedEventArgs eventArgs);
}

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    /// <summary>
    /// Raised when a data entry has been submitted.
    /// </summary>
    internal delegate void DataEntrySubmittedEventHandler(object sender, DataEntrySubmittedEventArgs eventArgs);
}

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    /// <summary>
    /// Raised once the list of data entries has been read.
    /// </summary>
    internal delegate void DataEntriesRetrievedEventHandler(object sender, DataEntriesRetrievedEventArgs eventArgs);
}

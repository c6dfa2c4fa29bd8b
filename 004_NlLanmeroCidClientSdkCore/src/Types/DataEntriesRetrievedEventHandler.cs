/*
 * Declares an internal handler signature taking a sender and DataEntriesRetrievedEventArgs.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    using Nl.Lanmero.Cid.Client.Sdk.Core;

    internal delegate void DataEntriesRetrivedEventHandler(object sender, DataEntriesRetrievedEventArgs eventArgs);
}

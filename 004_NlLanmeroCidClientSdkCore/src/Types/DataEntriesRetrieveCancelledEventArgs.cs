/*
 * Reasons a data entries retrieval is cancelled; SessionNotOpen is pinned to 3, so no member has 2
 * and Error is 4.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    internal delegate void DataEntriesCancelledEventHandler(object sender, DataEntriesRetrieveCancelledEventArgs eventArgs);

    internal enum DataEntriesRetrieveCancelledReason
    {
        TimedOut,
        Unsupported,
        SessionNotOpen = 3,
        Error
    }
}

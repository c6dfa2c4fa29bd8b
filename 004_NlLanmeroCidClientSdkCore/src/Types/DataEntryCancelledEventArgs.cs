/*
 * Reasons a single data entry retrieval is cancelled; values run from 0 to 6, so a default value
 * reads as TimedOut.
 */
namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    internal delegate void DataEntryCancelledEventHandler(object sender, DataEntryRetrieveCancelledEventArgs eventArgs);

    internal enum DataEntryRetrieveCancelledReason
    {
        TimedOut,
        SignerCancelled,
        Unsupported,
        IncorrectProfile,
        IncorrectData,
        SessionNotOpen,
        Error
    }
}

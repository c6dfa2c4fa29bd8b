/*
 * Stage of a stored sign request bag entry; WaitingForSession has value 0 and is the default.
 */
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Store
{
    internal enum SignRequestBagStoreEntryStatus
    {
        WaitingForSession,
        WaitingForSigning
    }
}

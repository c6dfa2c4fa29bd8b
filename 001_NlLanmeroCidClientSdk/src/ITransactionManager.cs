/*
 * Starts signing a request bag either for an open session or for a named signer; both calls return
 * an ID, and two events report finish or cancellation.
 */
using System;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public interface ITransactionManager
    {
        event TransactionCancelledEventHandler TransactionActionCancelled;

        event TransactionFinishedEventHandler TransactionActionFinished;

        Guid Sign(Guid sessionId, SignDataRequestBag signDataRequestBag);

        Guid Sign(string signerUserName, SignDataRequestBag signDataRequestBag);
    }
}

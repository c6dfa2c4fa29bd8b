/*
 * Event data for a finished transaction: the session and transaction IDs, the signed results, and
 * any certificate warnings.
 */
using System;
using System.Collections.Generic;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public delegate void TransactionFinishedEventHandler(object sender, TransactionFinishedEventArgs eventArgs);

    public class
        TransactionFinishedEventArgs : EventArgs
    {
        public TransactionFinishedEventArgs(Guid sessionId, Guid transactionId, SignedDataBag signedDataBag, List<CertificateWarning> certificateWarnings)
        {
            // Copies into a plain dictionary, so later changes to the source bag don't show here;
            // the bag's own TransactionId is not carried over, and the separate argument supplies
            // it.
            SignedDataBag = new Dictionary<Guid, SignedData>(signedDataBag);
            SessionId = sessionId;
            TransactionId = transactionId;

            if (certificateWarnings == null)
            {
                // A null list becomes an empty one, so HasWarnings reads false instead of failing.
                certificateWarnings = new List<CertificateWarning>();
            }

            CertificateWarnings = certificateWarnings;
        }

        public Guid SessionId { get; set; }

        public Guid TransactionId { get; set; }

        public IDictionary<Guid, SignedData> SignedDataBag { get; }

        public bool HasWarnings => CertificateWarnings.Count > 0;

        public List<CertificateWarning> CertificateWarnings { get; }
    }
}

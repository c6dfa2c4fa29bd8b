/*
 * Event data for a finished validation: the invocation ID and the certificate warnings found.
 */
using System;
using System.Collections.Generic;
using Nl.Lanmero.Cid.Client.Sdk.Options;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public delegate void ValidationFinishedEventHandler(object sender, ValidationFinishedEventArgs eventArgs);

    public class
        ValidationFinishedEventArgs : EventArgs
    {
        public ValidationFinishedEventArgs(Guid invocationId, List<CertificateWarning> certificateWarnings)
        {
            InvocationId = invocationId;

            // Replaces null with an empty list, so HasWarnings can read Count directly; for
            // example, passing null gives HasWarnings false.
            if (certificateWarnings == null)
            {
                certificateWarnings = new List<CertificateWarning>();
            }

            CertificateWarnings = certificateWarnings;
        }

        public Guid InvocationId { get; set; }

        public bool HasWarnings => CertificateWarnings.Count > 0;

        public List<CertificateWarning> CertificateWarnings { get; }
    }
}

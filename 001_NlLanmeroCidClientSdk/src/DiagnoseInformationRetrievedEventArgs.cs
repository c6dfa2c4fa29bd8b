/*
 * Event data wrapping a diagnostic map from string keys to arbitrary objects; IDiagnoseProvider
 * exposes this event type next to RequestDiagnoseInformation.
 */
using System;
using System.Collections.Generic;

namespace Nl.Lanmero.Cid.Client.Sdk
{
    public delegate void DiagnoseInformationRetrievedEventHandler(object sender, DiagnoseInformationRetrievedEventArgs eventArgs);

    public class DiagnoseInformationRetrievedEventArgs : EventArgs
    {
        /// <summary>
        /// The map is kept by reference, not copied.
        /// </summary>
        public DiagnoseInformationRetrievedEventArgs(Dictionary<string, object> dictionary)
        {
            DiagnoseInformation = dictionary;
        }

        public Dictionary<string, object> DiagnoseInformation { get; }
    }
}

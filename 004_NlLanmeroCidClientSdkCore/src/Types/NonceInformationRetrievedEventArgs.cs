namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    /// <summary>
    /// Carries the result of RetrieveNonceInformation.
    /// </summary>
    internal delegate void NonceInformationRetrievedEventHandler(object sender, NonceInformationRetrievedEventArgs eventArgs);
}

namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// Events that are triggered on retrieval of nonce information
    /// </summary>
    internal delegate void NonceInformationRetrievedEventHandler(object sender, NonceInformationRetrievedEventArgs eventArgs);
}

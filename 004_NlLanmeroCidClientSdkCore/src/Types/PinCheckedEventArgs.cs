namespace Nl.Lanmero.Cid.Client.Sdk.Core.Types
{
    /// <summary>
    /// Carries the result of CheckPin.
    /// </summary>
    internal delegate void PinCheckedEventHandler(object sender, PinCheckedEventArgs eventArgs);
}

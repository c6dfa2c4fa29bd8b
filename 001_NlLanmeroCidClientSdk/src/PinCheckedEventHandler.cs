namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// Events that are triggered on completion of PIN code checking
    /// </summary>
    public delegate void PinCheckedEventHandler(object sender, PinCheckedEventArgs eventArgs);
}

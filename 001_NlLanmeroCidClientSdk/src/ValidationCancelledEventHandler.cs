namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// Events that are triggered on cancellation of validation
    /// </summary>
    public delegate void ValidationCancelledEventHandler(object sender, ValidationCancelledEventArgs eventArgs);
}

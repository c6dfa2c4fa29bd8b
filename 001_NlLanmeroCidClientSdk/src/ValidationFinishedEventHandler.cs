namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// Events that are triggered on completion of validation
    /// </summary>
    public delegate void ValidationFinishedEventHandler(object sender, ValidationFinishedEventArgs eventArgs);
}

namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// Location that the log should be output to
    /// </summary>
    public enum LogTarget
    {
        /// <summary>
        /// Send log items to a log file
        /// </summary>
        File = 1,

        /// <summary>
        /// Send log events to listeners subscribed to log events
        /// </summary>
        Event = 2
    }
}

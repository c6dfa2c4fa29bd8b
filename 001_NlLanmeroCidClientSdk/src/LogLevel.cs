namespace Nl.Lanmero.Cid.Client.Sdk
{
    /// <summary>
    /// Determines the level of log items
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Critical errors that likely require an application to be restarted in order to recover.
        /// </summary>
        Critical = 1,

        /// <summary>
        /// Errors that render data/state changes impossible
        /// </summary>
        Error = 2,

        /// <summary>
        /// Unexpected events and situations that can be handled
        /// </summary>
        Warning = 3,

        /// <summary>
        /// Log items that are useful for support/maintenance staff to understand where in the application events are happening
        /// </summary>
        Information = 4,
        
        /// <summary>
        /// Developer information about specific types of requests and flows
        /// </summary>
        Verbose = 5
    }
}

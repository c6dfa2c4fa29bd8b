using System.Security.Cryptography.X509Certificates;
using Nl.Lanmero.Cid.Client.Sdk.Options;

namespace Nl.Lanmero.Cid.Client.Sdk.Desktop
{
    /// <summary>
    ///     Instance Manager Configuration.
    /// </summary>
    public class Configuration
    {
        #region Constructors

        /// <summary>
        ///     Initializes configuration for Instance Manager.
        /// </summary>
        public Configuration(X509Certificate2Collection trustedCertificates = null)
        {
            // Each instance gets its own options object; the property has no setter, so callers
            // adjust it in place before passing the configuration to Initialize.
            SignatureValidationOptions = new SignatureValidationOptions();
            LogLevel = LogLevel.Error;
            // An empty path and prefix are the defaults; how the file logger treats them is
            // decided there, not here.
            LogPath = string.Empty;
            LogTarget = LogTarget.File;
            LogFilePrefix = string.Empty;
            TrustedCertificates = trustedCertificates;
        }

        /// <summary>
        ///     Initializes configuration for Instance Manager.
        /// </summary>
        public Configuration(LogLevel logLevel, LogTarget logTarget, string logPath, X509Certificate2Collection trustedCertificates = null)
        {
            // The log path is stored as given, including null.
            SignatureValidationOptions = new SignatureValidationOptions();
            LogLevel = logLevel;
            LogTarget = logTarget;
            LogPath = logPath;
            LogFilePrefix = string.Empty;
            TrustedCertificates = trustedCertificates;
        }

        /// <summary>
        ///     Initializes configuration for Instance Manager.
        /// </summary>
        public Configuration(LogLevel logLevel, LogTarget logTarget, string logPath, string logFilePrefix, X509Certificate2Collection trustedCertificates = null)
        {
            SignatureValidationOptions = new SignatureValidationOptions();
            LogLevel = logLevel;
            LogTarget = logTarget;
            LogPath = logPath;
            LogFilePrefix = logFilePrefix;
            // Only this overload replaces a null collection with an empty one; the other two keep
            // null, so TrustedCertificates can be null depending on which constructor ran.
            TrustedCertificates = trustedCertificates ?? new X509Certificate2Collection();
        }
        #endregion

        #region Public properties

        /// <summary>
        ///     Gets or sets the log eventhandler.
        ///     Exceptions thrown in the eventhandler for notifications will be ignored.
        /// </summary>
        public LogEventHandler LogEventHandler { get; set; }

        /// <summary>
        ///     Gets the loglevel.
        /// </summary>
        public LogLevel LogLevel { get; }

        /// <summary>
        ///     Gets the LogTarget.
        /// </summary>
        public LogTarget LogTarget { get; }

        /// <summary>
        ///     Gets the log path.
        /// </summary>
        public string LogPath { get; }

        /// <summary>
        ///     Gets the log file prefix.
        /// </summary>
        public string LogFilePrefix { get; }

        /// <summary>
        ///     Gets the options for digital signature verification.
        /// </summary>
        public SignatureValidationOptions SignatureValidationOptions { get; }
        #endregion

        #region Internal properties
        /// <summary>
        ///     Gets or sets a value indicating whether the Cryptographic Service Provider is enabled.
        /// </summary>
        internal bool EnableCsp { get; set; }
        #endregion

        /// <summary>
        ///     Gets a list of the trusted certificates
        /// </summary>
        public X509Certificate2Collection TrustedCertificates { get; }
    }
}

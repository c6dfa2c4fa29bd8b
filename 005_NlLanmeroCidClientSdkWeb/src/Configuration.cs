/*
 * Holds the settings a client needs: server URL, client certificate, application name, logging
 * choices, group id and optional trusted certificates. Six constructors differ only in which
 * logging and group values the caller supplies; omitted ones fall back to Error, Event, empty
 * strings and Guid.Empty. Each constructor creates fresh signature and server-certificate option
 * objects that callers can only adjust in place. Url, certificates and option objects are fixed
 * once built, while logging, group id, application name and the log handler can still change
 * afterwards.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Nl.Lanmero.Cid.Client.Sdk.Options;

namespace Nl.Lanmero.Cid.Client.Sdk.Web
{
    public class Configuration
    {
        /// <summary>
        /// With this overload, logging defaults to the Error level on the event target, with empty path
        /// and file prefix. Guid.Empty in GroupId stands for "no group".
        /// </summary>
        public Configuration(
            string url,
            X509Certificate2 clientCertificate,
            string applicationName,
            X509Certificate2Collection trustedCertificates = null
        )
        {
            // A new instance per constructor means two Configuration objects never share option
            // objects, and since these properties have no setter, settings must be changed on the
            // returned instance.
            SignatureValidationOptions = new SignatureValidationOptions();
            ServerCertificateValidationOptions = new ServerCertificateValidationOptions();
            Url = url;
            ClientCertificate = clientCertificate;
            ApplicationName = applicationName;
            LogLevel = LogLevel.Error;
            LogPath = string.Empty;
            LogTarget = LogTarget.Event;
            LogFilePrefix = string.Empty;
            GroupId = Guid.Empty;
            // Stored by reference, so later changes to the caller's collection show through this
            // property; an omitted argument leaves it null.
            TrustedCertificates = trustedCertificates;
        }

        /// <summary>
        /// Matches the first constructor except that the caller picks GroupId.
        /// </summary>
        public Configuration(
            string url,
            X509Certificate2 clientCertificate,
            string applicationName,
            Guid groupId,
            X509Certificate2Collection trustedCertificates = null
        )
        {
            SignatureValidationOptions = new SignatureValidationOptions();
            ServerCertificateValidationOptions = new ServerCertificateValidationOptions();
            Url = url;
            ClientCertificate = clientCertificate;
            ApplicationName = applicationName;
            LogLevel = LogLevel.Error;
            LogPath = string.Empty;
            LogTarget = LogTarget.Event;
            LogFilePrefix = string.Empty;
            GroupId = groupId;
            TrustedCertificates = trustedCertificates;
        }

        /// <summary>
        /// Logging values pass through unchecked, so a null logPath stays null; LogFilePrefix and
        /// GroupId take the same defaults as the first constructor.
        /// </summary>
        public Configuration(
            string url,
            X509Certificate2 clientCertificate,
            string applicationName,
            LogLevel logLevel,
            LogTarget logTarget,
            string logPath,
            X509Certificate2Collection trustedCertificates = null
        )
        {
            SignatureValidationOptions = new SignatureValidationOptions();
            ServerCertificateValidationOptions = new ServerCertificateValidationOptions();
            Url = url;
            ClientCertificate = clientCertificate;
            ApplicationName = applicationName;
            LogLevel = logLevel;
            LogTarget = logTarget;
            LogPath = logPath;
            LogFilePrefix = string.Empty;
            GroupId = Guid.Empty;
            TrustedCertificates = trustedCertificates;
        }

        /// <summary>
        /// As the previous overload, with GroupId supplied by the caller.
        /// </summary>
        public Configuration(
            string url,
            X509Certificate2 clientCertificate,
            string applicationName,
            LogLevel logLevel,
            LogTarget logTarget,
            string logPath,
            Guid groupId,
            X509Certificate2Collection trustedCertificates = null
        )
        {
            SignatureValidationOptions = new SignatureValidationOptions();
            ServerCertificateValidationOptions = new ServerCertificateValidationOptions();
            Url = url;
            ClientCertificate = clientCertificate;
            ApplicationName = applicationName;
            LogLevel = logLevel;
            LogTarget = logTarget;
            LogPath = logPath;
            LogFilePrefix = string.Empty;
            GroupId = groupId;
            TrustedCertificates = trustedCertificates;
        }

        /// <summary>
        /// A bare null in the seventh position fits both logFilePrefix here and trustedCertificates
        /// in the overload above, so such a call needs a cast to choose one.
        /// </summary>
        public Configuration(
            string url,
            X509Certificate2 clientCertificate,
            string applicationName,
            LogLevel logLevel,
            LogTarget logTarget,
            string logPath,
            string logFilePrefix,
            X509Certificate2Collection trustedCertificates = null
        )
        {
            SignatureValidationOptions = new SignatureValidationOptions();
            ServerCertificateValidationOptions = new ServerCertificateValidationOptions();
            Url = url;
            ClientCertificate = clientCertificate;
            ApplicationName = applicationName;
            LogLevel = logLevel;
            LogTarget = logTarget;
            LogPath = logPath;
            LogFilePrefix = logFilePrefix;
            GroupId = Guid.Empty;
            TrustedCertificates = trustedCertificates;
        }

        /// <summary>
        /// Only overload where the caller sets every constructor-assigned value; the others reach
        /// the same state by filling defaults.
        /// </summary>
        public Configuration(
            string url,
            X509Certificate2 clientCertificate,
            string applicationName,
            LogLevel logLevel,
            LogTarget logTarget,
            string logPath,
            string logFilePrefix,
            Guid groupId,
            X509Certificate2Collection trustedCertificates = null
        )
        {
            SignatureValidationOptions = new SignatureValidationOptions();
            ServerCertificateValidationOptions = new ServerCertificateValidationOptions();
            Url = url;
            ClientCertificate = clientCertificate;
            ApplicationName = applicationName;
            LogLevel = logLevel;
            LogTarget = logTarget;
            LogPath = logPath;
            LogFilePrefix = logFilePrefix;
            GroupId = groupId;
            TrustedCertificates = trustedCertificates;
        }

        /// <summary>
        /// No constructor assigns it, so it stays null until set.
        /// </summary>
        public LogEventHandler LogEventHandler { get; set; }

        public LogLevel LogLevel { get; set; }

        public LogTarget LogTarget { get; set; }

        public string LogPath { get; set; }

        public string LogFilePrefix { get; set; }

        /// <summary>
        /// Has a setter, so a group can be set or cleared after construction whatever overload was
        /// used.
        /// </summary>
        public Guid GroupId { get; set; }

        /// <summary>
        /// Get-only: fixed to the constructor argument for the object's lifetime.
        /// </summary>
        public X509Certificate2 ClientCertificate { get; }

        public X509Certificate2Collection TrustedCertificates { get; }

        /// <summary>
        /// Get-only, unlike ApplicationName, so a different server needs a new Configuration.
        /// </summary>
        public string Url { get; }

        public SignatureValidationOptions SignatureValidationOptions { get; }

        public ServerCertificateValidationOptions ServerCertificateValidationOptions { get; }

        /// <summary>
        /// Settable after construction even though every constructor requires it.
        /// </summary>
        public string ApplicationName { get; set; }

        /// <summary>
        /// Not reachable outside the assembly and never assigned by a constructor, so it is false
        /// until internal code sets it.
        /// </summary>
        internal bool EnableCsp { get; set; }
    }
}

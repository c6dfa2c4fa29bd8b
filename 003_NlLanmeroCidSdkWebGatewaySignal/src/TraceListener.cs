/*
 * Turns each line written to this writer into events and a log entry: AliveReceived fires for
 * every line, and CriticalReceived first fires when the line contains one of four HTTP or socket
 * error texts. The line is then logged verbosely with a "Socket: " prefix.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;

namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Signal
{
    internal class TraceListener : TextWriter
    {
        private readonly ILogger _logger;
        public delegate void CriticalHandler();
        public delegate void AliveHandler();

        public event CriticalHandler CriticalReceived;
        public event AliveHandler AliveReceived;

        public TraceListener(ILogger logger) : base(CultureInfo.InvariantCulture)
        {
            _logger = logger;
        }

        public override void WriteLine(string value)
        {
            // With no critical subscriber, this check skips the four substring scans.
            if (CriticalReceived != null)
            {
                if (value.Contains("(400) Bad Request") ||
                    value.Contains("(503) Server Unavailable") ||
                    value.Contains("System.Net.Sockets.SocketException (0x80004005)") ||
                    value.Contains("System.Net.WebSockets.WebSocketException (0x80004005)"))
                {
                    CriticalReceived?.Invoke();
                }
            }
            
            // This fires after any critical event, including for error lines.
            AliveReceived?.Invoke();

            _logger?.LogVerbose("Socket: " + value);
        }

        public override Encoding Encoding => Encoding.UTF8;
    }
}

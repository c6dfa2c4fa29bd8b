using System;
using System.Diagnostics;
using System.Threading;
using Microsoft.AspNet.SignalR.Client;

namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Signal
{
    /// <summary>
	/// A ping helper for the Sdk IN class.
	/// A helper class that can be used to get statistics about the round-trip
	/// duration for communication between the server and the client.
	/// Uses "Ping" method on the hub.
	/// </summary>
    internal class PingHelper
    {
        #region ========== Fields ==========

        bool _pingReceived;
        readonly IHubProxy _hubProxy;
        readonly AutoResetEvent _waitHandle;
        Guid _pingId;
        const int PingTimeout = 5000; // 5 seconds

        #endregion

        #region ========== Constructor ==========

        /// <summary>
        /// Initializes a new instance of the <see cref="PingHelper"/> class.
        /// </summary>
        /// <param name="hubProxy">The hub proxy.</param>
        internal PingHelper(IHubProxy hubProxy)
        {
            _hubProxy = hubProxy;
            _waitHandle = new AutoResetEvent(false);
        }

        #endregion

        #region ========== Ping, handler ==========

        /// <summary>
        /// Pings the hub with an ID and returns the round-trip time in milliseconds, or -1.
        /// </summary>
        internal int Ping()
        {
            // A fresh id per call lets the handler tell this ping's reply from other "Ping"
            // messages.
            _pingId = Guid.NewGuid();
            _pingReceived = false;
            // A reply that came after an earlier call's timeout may have left the event set.
            _waitHandle.Reset();
            // first we register to all "ping" calls and wait for certain event
            var pingSubscription = _hubProxy.On<Guid>("Ping", _hubProxy_Ping);
            try
            {
                var sw = new Stopwatch();
                sw.Start();
                // Invoke's task is not awaited; the round trip is timed by the "Ping" callback,
                // not by the invocation result.
                _hubProxy.Invoke<Guid>("Ping", _pingId);
                // The wait's result is ignored; _pingReceived alone decides success, so a timeout
                // after five seconds returns -1.
                _waitHandle.WaitOne(PingTimeout);
                sw.Stop();
                if (!_pingReceived)
                {
                    return -1;
                }
                return (int)sw.ElapsedMilliseconds;
            }
            catch
            {
                return -1;
            }
            finally
            {
                // Removing the handler stops later replies from setting the event for the next
                // call.
                pingSubscription.Dispose();
            }
        }

        /// <summary>
        /// Hub's Ping handler
        /// </summary>
        internal void _hubProxy_Ping(Guid id)
        {
            // Only the reply to this call's id signals the wait; pings with another id are
            // ignored.
            if (id == _pingId)
            {
                _pingReceived = true;
                _waitHandle.Set();
            }
        }

        #endregion
    }
}

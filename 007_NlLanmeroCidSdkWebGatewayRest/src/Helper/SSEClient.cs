/*
 * Start launches two independent loops that share one cancellation token and one HttpClient. Each
 * loop's requests carry the client-id and group-id headers. The read loop parses each event's data
 * as a JSON EventResponse and hands it to subscribers on that loop's own thread. The heartbeat
 * loop posts with no body. Dispose cancels the token before disposing the client, so both loops
 * end quietly rather than logging errors.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.ServerSentEvents;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;
using Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Event;

namespace Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Helper
{
    /// <summary>
    /// Reads the gateway's event stream (server-sent events) on a background loop and raises one
    /// OnEventResponseReceived per event, in order. The stream is reopened 2 s after it drops or
    /// fails, and a heartbeat is posted every 30 s, until Dispose.
    /// </summary>
    internal class SSEClient : IDisposable
    {
        private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Case-insensitive, so camelCase names in the payload still map onto EventResponse's
        /// PascalCase properties.
        /// </summary>
        private static readonly JsonSerializerOptions JsonSerializerOptions =
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        private readonly HttpClient _httpClient;
        private readonly string _connectUrl;
        private readonly string _heartbeatUrl;
        private readonly ILogger _logger;
        /// <summary>
        /// Start reads this token, so calling Start twice runs two pairs of loops on the same
        /// token, and calling it after Dispose starts loops that exit at once.
        /// </summary>
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();

        /// <summary>
        /// The timeout is infinite for every request, so the heartbeat POST also waits until it is
        /// answered or cancelled.
        /// </summary>
        public SSEClient(HttpClientHandler handler, string connectUrl, string heartbeatUrl, Guid clientId, Guid groupId, ILogger logger)
        {
            // The handler is shared with the REST client, which owns it, so it is not disposed here.
            _httpClient = new HttpClient(handler, disposeHandler: false) { Timeout = Timeout.InfiniteTimeSpan };
            _httpClient.DefaultRequestHeaders.Add("client-id", clientId.ToString());
            _httpClient.DefaultRequestHeaders.Add("group-id", groupId.ToString());
            _connectUrl = connectUrl;
            _heartbeatUrl = heartbeatUrl;
            _logger = logger;
        }

        /// <summary>
        /// Raised on the read loop, one call at a time. A slow handler delays later events, and a
        /// handler exception ends the connection, which is then logged and reopened.
        /// </summary>
        public event Action<EventResponse> OnEventResponseReceived;

        /// <summary>
        /// Starts the stream and heartbeat loops.
        /// </summary>
        public void Start()
        {
            var token = _cancellation.Token;
            // The tasks are not kept; each loop handles its own errors and ends only through the
            // token.
            Task.Run(() => ReadEventsAsync(token));
            Task.Run(() => SendHeartbeatsAsync(token));
        }

        private async Task ReadEventsAsync(CancellationToken token)
        {
            // Each pass opens one connection, reads it to its end, then waits ReconnectDelay. For
            // example, a server closing the stream gets a new GET about 2 s later.
            while (!token.IsCancellationRequested)
            {
                try
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Get, _connectUrl))
                    {
                        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
                        // ResponseHeadersRead returns once the headers arrive, so the endless body
                        // is read as a stream instead of being buffered.
                        using (var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token))
                        {
                            // A non-success status throws into the catch below, so it is logged
                            // and retried like a dropped connection.
                            response.EnsureSuccessStatusCode();
                            _logger.LogVerbose($"Event stream connected: {_connectUrl}.");

                            using (var stream = await response.Content.ReadAsStreamAsync(token))
                            {
                                // Only each event's data field is used. The enumeration ends when
                                // the server closes the stream.
                                await foreach (var item in SseParser.Create(stream).EnumerateAsync(token))
                                    Dispatch(item.Data);
                            }
                        }
                    }

                    // Reached only when the stream ends without an exception.
                    _logger.LogVerbose("Event stream closed by the server.");
                }
                catch (Exception e)
                {
                    // After Dispose, cancellation surfaces as an exception from the send, the read
                    // or the disposed client. Returning here keeps that out of the error log.
                    if (token.IsCancellationRequested)
                        return;
                    _logger.LogError($"Event stream {_connectUrl} failed.", e);
                }

                try
                {
                    // Dispose interrupts this wait with OperationCanceledException, which ends the
                    // loop.
                    await Task.Delay(ReconnectDelay, token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }

        private void Dispatch(string data)
        {
            EventResponse eventResponse;
            try
            {
                // Returns null for the JSON literal null, which the check below drops.
                eventResponse = JsonSerializer.Deserialize<EventResponse>(data, JsonSerializerOptions);
            }
            catch (JsonException e)
            {
                // A malformed payload is logged and skipped without closing the stream.
                _logger.LogError($"Unreadable event: {data}", e);
                return;
            }

            // A keep-alive without a kind carries nothing to handle.
            if (eventResponse?.ResponseType == null)
                return;

            // With no subscriber, the event is parsed and discarded.
            OnEventResponseReceived?.Invoke(eventResponse);
        }

        private async Task SendHeartbeatsAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Waits first, so the first heartbeat goes 30 s after Start. The interval
                    // counts from the end of the previous POST, so it drifts by the round-trip
                    // time.
                    await Task.Delay(HeartbeatInterval, token);
                    // Runs whether or not the stream is connected. A failure status is only logged
                    // verbose and is not retried early.
                    using (var response = await _httpClient.PostAsync(_heartbeatUrl, null, token))
                    {
                        if (!response.IsSuccessStatusCode)
                            _logger.LogVerbose($"Heartbeat answered {response.StatusCode}.");
                    }
                }
                catch (Exception e)
                {
                    // Dispose makes the pending delay or POST fail; this returns instead of
                    // logging it.
                    if (token.IsCancellationRequested)
                        return;
                    _logger.LogError($"Heartbeat {_heartbeatUrl} failed.", e);
                }
            }
        }

        /// <summary>
        /// Stops both loops and closes the open stream.
        /// </summary>
        public void Dispose()
        {
            // Cancel comes first, so the loops see cancellation when the disposed client makes
            // their pending calls fail.
            _cancellation.Cancel();
            // Aborts any pending request, the open stream GET included.
            _httpClient.Dispose();
        }
    }
}

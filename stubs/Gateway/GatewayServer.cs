// Stand-in for the signing gateway server, used by the tests and the example.
// Hosting: starts the app on a loopback address, exposes the bound address, and serves event streams.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Security.Stubs.Gateway
{
    /// <summary>The gateway stand-in: REST (applicant and signer) and SignalR 2 (signer) on one loopback address.</summary>
    public sealed class GatewayServer : IAsyncDisposable
    {
        private readonly WebApplication _app;
        private readonly GatewayState _state;

        private GatewayServer(WebApplication app, GatewayState state, Uri address)
        {
            _app = app;
            _state = state;
            Address = address;
        }

        /// <summary>The bound address, e.g. http://127.0.0.1:41234/ (the real port when started on port 0).</summary>
        public Uri Address { get; }

        /// <summary>Starts the stand-in on <paramref name="url"/> (loopback only; several separated by ';').</summary>
        public static async Task<GatewayServer> StartAsync(string url = "http://127.0.0.1:0")
        {
            var urls = (url ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (urls.Length == 0 || !urls.All(IsLoopback))
                throw new ArgumentException($"The gateway stand-in listens on loopback addresses only, not '{url}'.", nameof(url));

            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls(urls);
            builder.Logging.ClearProviders();
            builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(2));
            var app = builder.Build();
            var state = new GatewayState { Stopping = app.Lifetime.ApplicationStopping };

            // Clients build calls as "{base}/v1/…", so a base ending in "/" gives "//v1/…".
            app.Use((ctx, next) =>
            {
                var path = ctx.Request.Path.Value ?? "";
                if (path.Contains("//")) ctx.Request.Path = new PathString(Regex.Replace(path, "/{2,}", "/"));
                var (client, group) = RestApi.Caller(ctx);
                if (client != Guid.Empty && path.Contains("/v1/")) state.SeeClient(client, group);
                return next(ctx);
            });
            app.UseRouting();
            RestApi.Map(app, state);
            SignalRApi.Map(app, state);

            await app.StartAsync();
            var bound = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            return new GatewayServer(app, state, new Uri(bound));
        }

        /// <summary>Plays "another device": posts a data entry for the session over HTTP, as POST /v1/sessions/{sid}/entries. Returns the entry id.</summary>
        public async Task<Guid> PostDataEntryAsync(Guid sessionId, int type, string payload, string signature)
        {
            using var http = new HttpClient { BaseAddress = Address };
            var body = JsonSerializer.Serialize(new { type, payload, signature });
            using var response = await http.PostAsync($"v1/sessions/{sessionId}/entries", new StringContent(body, Encoding.UTF8, "application/json"));
            var text = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"Posting the data entry failed: {(int)response.StatusCode} {text}");
            return JsonDocument.Parse(text).RootElement.GetProperty("id").GetGuid();
        }

        /// <summary>Completes when the host stops (Ctrl+C, SIGTERM or DisposeAsync).</summary>
        public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

        public async ValueTask DisposeAsync()
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
            _state.Dispose();
        }

        private static bool IsLoopback(string url) =>
            Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttp &&
            (u.Host == "localhost" || IPAddress.TryParse(u.Host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip));

        /// <summary>
        /// Serves a text/event-stream: the preamble, then every letter after <paramref name="after"/>
        /// as "data: …", and <paramref name="keepAlive"/> when nothing was written for
        /// <paramref name="keepAliveEvery"/>. Ends when the request is aborted, the server stops, or
        /// a newer stream opens on the same mailbox.
        /// </summary>
        internal static async Task ServeStream(HttpContext ctx, Mailbox box, long after, string preamble, string keepAlive,
            TimeSpan keepAliveEvery, CancellationToken stopping)
        {
            ctx.Response.ContentType = "text/event-stream";
            ctx.Response.Headers.CacheControl = "no-cache";
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, stopping);
            var ct = cts.Token;
            var stream = box.OpenStream();
            try
            {
                await ctx.Response.WriteAsync(preamble, ct);
                await ctx.Response.Body.FlushAsync(ct);
                var lastWrite = DateTime.UtcNow;
                while (!ct.IsCancellationRequested)
                {
                    var letters = box.Take(after, stream, out var pulse, out var current);
                    if (!current) break;
                    foreach (var letter in letters)
                    {
                        await ctx.Response.WriteAsync("data: " + letter.Text + "\n\n", ct);
                        after = letter.Seq;
                    }
                    if (letters.Count == 0 && DateTime.UtcNow - lastWrite >= keepAliveEvery)
                        await ctx.Response.WriteAsync("data: " + keepAlive + "\n\n", ct);
                    if (letters.Count > 0 || DateTime.UtcNow - lastWrite >= keepAliveEvery)
                    {
                        await ctx.Response.Body.FlushAsync(ct);
                        lastWrite = DateTime.UtcNow;
                    }
                    await Task.WhenAny(pulse, Task.Delay(TimeSpan.FromSeconds(1), ct));
                }
            }
            catch (Exception e) when (e is OperationCanceledException || e is IOException || e is ObjectDisposedException)
            {
                // the client went away or the server is stopping
            }
        }
    }
}

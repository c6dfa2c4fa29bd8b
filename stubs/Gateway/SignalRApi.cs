// Stand-in for the signing gateway server, used by the tests and the example.
// The SignalR 2 subset: serverSentEvents transport only, hub
// "ApplicationHub", signer-role methods. JSON keys are exact-case (PascalCase).
using System;
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Security.Stubs.Gateway
{
    internal static class SignalRApi
    {
        private sealed class HubError : Exception
        {
            public HubError(string message) : base(message) { }
        }

        /// <summary>
        /// The connection token is only a random key into GatewayState.Hubs, tied to neither the
        /// connection id nor a user. A SignalR 2 server instead issues a protected token that
        /// carries the connection id and user name, and it rejects requests whose token does not
        /// match the caller.
        /// </summary>
        private static HubConnection Find(HttpContext ctx, GatewayState st) =>
            st.Hubs.TryGetValue(ctx.Request.Query["connectionToken"].ToString(), out var hub) && !hub.Aborted ? hub : null;

        public static void Map(WebApplication app, GatewayState st)
        {
            app.MapGet("/signalr/negotiate", (HttpContext ctx) =>
            {
                var hub = new HubConnection { Id = Guid.NewGuid(), Token = Guid.NewGuid().ToString("N") };
                hub.ClientId = Guid.TryParse(ctx.Request.Query["clientId"].ToString(), out var client) ? client : hub.Id;
                hub.GroupId = Guid.TryParse(ctx.Request.Query["groupId"].ToString(), out var group) ? group : hub.ClientId;
                st.Hubs[hub.Token] = hub;
                // Here TryWebSockets is always false and every timeout is a constant. A SignalR 2
                // server takes WebSocket support and its timeouts from its host and configuration.
                return RestApi.Json(new
                {
                    Url = "/signalr", ConnectionToken = hub.Token, ConnectionId = hub.Id.ToString(),
                    KeepAliveTimeout = 20.0, DisconnectTimeout = 30.0, ConnectionTimeout = 110.0, TryWebSockets = false,
                    ProtocolVersion = "1.5", TransportConnectTimeout = 5.0, LongPollDelay = 0.0,
                });
            });

            app.MapGet("/signalr/connect", (HttpContext ctx) => Stream(ctx, st, true));
            app.MapGet("/signalr/reconnect", (HttpContext ctx) => Stream(ctx, st, false));

            app.MapMethods("/signalr/start", new[] { "GET", "POST" }, (HttpContext ctx) =>
            {
                var hub = Find(ctx, st);
                if (hub == null) return RestApi.Error(400, "unknown connection token");
                hub.Started = true;
                var signer = st.SignerFor(hub.ClientId, hub.GroupId, true);
                signer.Since = DateTime.UtcNow;
                signer.Gone = false;
                return RestApi.Json(new { Response = "started" });
            });

            app.MapMethods("/signalr/ping", new[] { "GET", "POST" }, () => RestApi.Json(new { Response = "pong" }));

            app.MapMethods("/signalr/abort", new[] { "GET", "POST" }, (HttpContext ctx) =>
            {
                if (st.Hubs.TryRemove(ctx.Request.Query["connectionToken"].ToString(), out var hub))
                {
                    hub.Aborted = true;
                    hub.Box.Close();
                }
                return Results.Ok();
            });

            // The body is "data=<url-encoded JSON>" sent without a Content-Type, so it is read by hand.
            app.MapPost("/signalr/send", async (HttpContext ctx) =>
            {
                var hub = Find(ctx, st);
                if (hub == null) return RestApi.Error(400, "unknown connection token");
                var data = (await RestApi.ReadBody(ctx)).Split('&').Select(p => p.Split('=', 2))
                    .Where(p => p.Length == 2 && p[0] == "data").Select(p => WebUtility.UrlDecode(p[1])).FirstOrDefault();
                if (!(Bags.Parse(data) is JsonObject call)) return RestApi.Error(400, "no hub invocation in the body");
                try
                {
                    if (!string.Equals(Bags.Text(call["H"]), "ApplicationHub", StringComparison.OrdinalIgnoreCase))
                        throw new HubError("Unknown hub.");
                    var result = Invoke(st, hub, Bags.Text(call["M"]), call["A"] as JsonArray ?? new JsonArray());
                    return RestApi.Json(new { I = call["I"], R = result });
                }
                catch (HubError e)
                {
                    return RestApi.Json(new { I = call["I"], E = e.Message });
                }
            });
        }

        private static async Task Stream(HttpContext ctx, GatewayState st, bool connect)
        {
            var hub = Find(ctx, st);
            if (hub == null || ctx.Request.Query["transport"].ToString() != "serverSentEvents") { ctx.Response.StatusCode = 400; return; }
            long after = 1; // "d-1" is the init message
            var messageId = ctx.Request.Query["messageId"].ToString();
            if (!connect && messageId.StartsWith("d-") && long.TryParse(messageId.Substring(2), out var last)) after = last;
            var preamble = "data: initialized\n\n" + (connect ? "data: {\"C\":\"d-1\",\"S\":1,\"M\":[]}\n\n" : "");
            await GatewayServer.ServeStream(ctx, hub.Box, after, preamble, "{}", TimeSpan.FromSeconds(5), st.Stopping);
        }

        /// <summary>The signer-role hub methods. Guid results echo the invocation id, or Guid.Empty when refused.</summary>
        private static object Invoke(GatewayState st, HubConnection hub, string method, JsonArray a)
        {
            JsonNode Arg(int i) => i < a.Count ? a[i] : null;
            Guid G(int i) => Bags.Id(Arg(i));
            var signer = st.SignerFor(hub.ClientId, hub.GroupId, true);
            switch (method)
            {
                case "FetchNonceInformation":
                {
                    var nonce = Bags.Text(Arg(1));
                    var element = Arg(2);
                    var attributes = (element?["Attributes"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                        .Select(x => (object)new
                        {
                            content = Bags.Text(x["Content"]), domainURA = Bags.Text(x["URA"]),
                            certificateType = Bags.Text(x["Type"]), values = Bags.Properties(x["Values"]),
                        }).ToList();
                    var s = st.Attach(nonce, signer, Bags.Certificates(element?["Certificates"], "RawValue"),
                        Bags.Properties(element?["MetaData"]), attributes);
                    if (s == null) return false;
                    s.SignerElement = element?.DeepClone();
                    var information = new
                    {
                        SessionId = s.Id, Nonce = nonce, ApplicantCertificate = s.ApplicantCertificate,
                        ApplicantSignature = s.ApplicantSignature, ApplicationName = s.Application,
                        ServerCertificate = Convert.ToBase64String(st.ServerCertificate.RawData),
                        ServerSignature = Crypto.ServerSign(st.ServerCertificate, s.Nonce), ServerDataTime = DateTime.UtcNow,
                    };
                    GatewayState.PushHub(hub, "NonceInformationFetched", s.Id, G(0), information, new string[0]);
                    return true;
                }
                case "AcceptSession":
                case "CancelOpenSession":
                    return st.Answer(st.FindSession(G(0)), signer, method == "AcceptSession") ? G(1) : Guid.Empty;
                case "CloseSession":
                {
                    var s = st.FindSession(G(0));
                    var reason = Bags.Int(Arg(2), 2);
                    return s != null && s.Signer == signer && st.Close(s, reason == 0 ? 2 : reason, G(1)) ? G(1) : Guid.Empty;
                }
                case "SubmitSignedBag":
                {
                    if (!st.Transactions.TryGetValue(G(2), out var t) || t.Signer != signer) return Guid.Empty;
                    return st.Complete(t, Bags.ReadSigned(Arg(3), "Value")) ? G(1) : Guid.Empty;
                }
                case "UnregisterSignerConnection":
                    hub.Unregistered = true;
                    if (!st.HubAlive(hub.ClientId)) signer.Gone = true;
                    return true;
                case "Ping":
                    GatewayState.PushHub(hub, "Ping", G(0));
                    return G(0);
                default:
                    throw new HubError($"'{method}' is not a method of ApplicationHub in this stand-in.");
            }
        }
    }
}

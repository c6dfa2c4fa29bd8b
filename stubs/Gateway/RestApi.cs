// Stand-in for the signing gateway server, used by the tests and the example.
// The REST side: applicant calls, signer calls, the event stream and data entries.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Security.Stubs.Gateway
{
    internal static class RestApi
    {
        public static IResult Json(object value, int status = 200) =>
            Results.Text(JsonSerializer.Serialize(value, GatewayState.Plain), "application/json", Encoding.UTF8, status);

        public static IResult Error(int status, string message) => Json(new { error = message }, status);

        public static async Task<string> ReadBody(HttpContext ctx)
        {
            using var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8);
            return await reader.ReadToEndAsync(ctx.RequestAborted);
        }

        private static async Task<JsonNode> Body(HttpContext ctx) => Bags.Parse(await ReadBody(ctx));

        /// <summary>The caller's client-id and group-id headers (group defaults to the client).</summary>
        public static (Guid Client, Guid Group) Caller(HttpContext ctx)
        {
            Guid.TryParse(ctx.Request.Headers["client-id"].ToString(), out var client);
            Guid.TryParse(ctx.Request.Headers["group-id"].ToString(), out var group);
            return (client, group == Guid.Empty ? client : group);
        }

        private static bool IsApplicant(Session s, HttpContext ctx)
        {
            var (client, group) = Caller(ctx);
            return client == s.ApplicantClient || group == s.ApplicantGroup;
        }

        /// <summary>The REST signer of the session or transaction when the caller is it (by client, else by group); otherwise null.</summary>
        private static Signer CallingSigner(Signer signer, HttpContext ctx)
        {
            var (client, group) = Caller(ctx);
            return signer != null && !signer.SignalR && (signer.ClientId == client || signer.GroupId == group) ? signer : null;
        }

        public static void Map(WebApplication app, GatewayState st)
        {
            // ---------- applicant ----------

            app.MapPost("/v1/sessions/{sid:guid}/initialize", async (HttpContext ctx, Guid sid) =>
            {
                var body = await Body(ctx);
                var application = Bags.Text(body?["application"]);
                var (client, group) = Caller(ctx);
                if (string.IsNullOrEmpty(application) || client == Guid.Empty)
                    return Error(400, "an application name and a client-id header are required");
                var nonce = RandomNumberGenerator.GetBytes(32);
                var s = new Session
                {
                    Id = sid, Nonce = nonce, NonceText = Convert.ToBase64String(nonce), Instant = DateTime.UtcNow,
                    Application = application, ApplicantClient = client, ApplicantGroup = group, Status = SessionStatus.Initialized,
                };
                if (sid == Guid.Empty || !st.Sessions.TryAdd(sid, s)) return Error(409, "session id empty or already used");
                return Json(new { sessionId = sid, nonce = s.NonceText, instant = s.Instant });
            });

            app.MapPost("/v1/sessions/{sid:guid}/nonce", async (HttpContext ctx, Guid sid) =>
            {
                var s = st.FindSession(sid);
                if (s == null) return Error(404, "unknown session");
                if (!IsApplicant(s, ctx)) return Error(403, "not the applicant of this session");
                var signature = Bags.Text((await Body(ctx))?["Signature"]);
                var certificate = Crypto.VerifyNonce(signature, s.Nonce);
                if (certificate == null) return Error(400, "the CMS does not verify, or its content is not the issued nonce");
                lock (st.Sync)
                {
                    if (s.Status != SessionStatus.Initialized) return Error(409, "the nonce was already signed");
                    s.ApplicantSignature = signature;
                    s.ApplicantCertificate = certificate;
                    s.Status = SessionStatus.Signed;
                }
                return Json(new { sessionId = sid });
            });

            app.MapPost("/v1/transactions", async (HttpContext ctx) =>
            {
                var body = await Body(ctx);
                if (body?["SignDataRequestBag"] == null) return Error(400, "SignDataRequestBag is required");
                var bag = Bags.Read(body["SignDataRequestBag"]);
                var (_, group) = Caller(ctx);
                (int, string)? error;
                if (body["Username"] != null)
                {
                    var username = Bags.Text(body["Username"]);
                    if (string.IsNullOrEmpty(username)) return Error(400, "Username is empty");
                    error = st.Submit(group, Guid.Empty, username, bag);
                }
                else
                {
                    var s = st.FindSession(Bags.Id(body["SessionId"]));
                    if (s == null) return Error(404, "unknown session");
                    if (!IsApplicant(s, ctx)) return Error(403, "not the applicant of this session");
                    error = st.Submit(s.ApplicantGroup, s.Id, null, bag);
                }
                return error.HasValue ? Error(error.Value.Item1, error.Value.Item2) : Json(new { transactionId = bag.TransactionId });
            });

            app.MapGet("/v1/sessions/{sid:guid}", (Guid sid) =>
            {
                var s = st.FindSession(sid);
                return s != null && s.Status == SessionStatus.Open ? Json(st.OpenedData(s)) : Error(404, "no open session with this id");
            });

            app.MapGet("/v1/sessions/{sid:guid}/entries", (Guid sid) =>
                st.FindSession(sid) == null
                    ? Error(404, "unknown session")
                    : Json(st.Entries.Values.Where(e => e.SessionId == sid).OrderBy(e => e.Instant).Select(e => new { id = e.Id, instant = e.Instant })));

            app.MapGet("/v1/entries/{id:guid}", (Guid id) =>
                st.Entries.TryGetValue(id, out var e)
                    ? Json(new { id = e.Id, type = e.Type, version = e.Version, instant = e.Instant, expiresOn = e.ExpiresOn, sessionId = e.SessionId, payload = e.Payload, signature = e.Signature })
                    : Error(404, "unknown data entry"));

            app.MapPost("/v1/sessions/disconnect", (HttpContext ctx) =>
            {
                st.ForgetClient(Caller(ctx).Client);
                return Json(new { disconnected = true });
            });

            // ---------- either side ----------

            app.MapPost("/v1/sessions/{sid:guid}/close", (HttpContext ctx, Guid sid) =>
            {
                var s = st.FindSession(sid);
                if (s == null) return Error(404, "unknown session");
                var (client, _) = Caller(ctx);
                var signer = CallingSigner(s.Signer, ctx);
                int reason; // core SessionClosedReason: 2 SignerRequested, 3 ApplicationRequested
                if (signer != null && signer.ClientId == client) reason = 2;
                else if (IsApplicant(s, ctx)) reason = 3;
                else if (signer != null) reason = 2;
                else return Error(403, "only the applicant or the signer closes a session");
                return st.Close(s, reason, Guid.NewGuid()) ? Json(new { sessionId = sid, reason }) : Error(409, "the session has already ended");
            });

            // ---------- signer ----------

            app.MapPost("/v1/register", (HttpContext ctx) =>
            {
                var (client, group) = Caller(ctx);
                if (client == Guid.Empty) return Error(400, "a client-id header is required");
                var signer = st.SignerFor(client, group, false);
                signer.Since = DateTime.UtcNow;
                signer.Gone = false;
                return Json(new { clientId = client, groupId = group });
            });

            app.MapPost("/v1/sessions/attach", async (HttpContext ctx) =>
            {
                var body = await Body(ctx);
                var (client, group) = Caller(ctx);
                var bag = body?["ClientCertificateBag"];
                if (client == Guid.Empty || bag == null) return Error(400, "a client-id header and a ClientCertificateBag are required");
                var s = st.Attach(Bags.Text(body["Nonce"]), st.SignerFor(client, group, false),
                    Bags.Certificates(bag["Certificates"], "RawData"), Bags.Properties(bag["Metadata"]), new List<object>());
                if (s == null) return Error(404, "unknown nonce, or no valid ClientAuthentication certificate");
                return Json(new
                {
                    sessionId = s.Id,
                    applicationName = s.Application,
                    applicantCertificate = s.ApplicantCertificate,
                    applicantSignature = s.ApplicantSignature,
                    serverSignature = Crypto.ServerSign(st.ServerCertificate, s.Nonce),
                });
            });

            foreach (var (verb, accept) in new[] { ("accept", true), ("reject", false) })
                app.MapPost("/v1/sessions/{sid:guid}/" + verb, (HttpContext ctx, Guid sid) =>
                {
                    var s = st.FindSession(sid);
                    if (s == null) return Error(404, "unknown session");
                    return st.Answer(s, CallingSigner(s.Signer, ctx), accept) ? Json(new { sessionId = sid }) : Error(409, "not an attached session of this signer");
                });

            app.MapPost("/v1/transactions/{tid:guid}/submit", async (HttpContext ctx, Guid tid) =>
            {
                if (!st.Transactions.TryGetValue(tid, out var t)) return Error(404, "unknown transaction");
                if (CallingSigner(t.Signer, ctx) == null) return Error(403, "not the signer of this transaction");
                var items = Bags.ReadSigned(await Body(ctx), "signedData");
                if (items.Count == 0) return Error(400, "no signed data");
                return st.Complete(t, items) ? Json(new { transactionId = tid }) : Error(409, "the transaction has already ended");
            });

            app.MapPost("/v1/transactions/{tid:guid}/reject", (HttpContext ctx, Guid tid) =>
            {
                if (!st.Transactions.TryGetValue(tid, out var t)) return Error(404, "unknown transaction");
                if (CallingSigner(t.Signer, ctx) == null) return Error(403, "not the signer of this transaction");
                return st.Fail(t, "Rejected") ? Json(new { transactionId = tid }) : Error(409, "the transaction has already ended");
            });

            // ---------- event stream ----------

            app.MapGet("/v1/events/connect", async (HttpContext ctx) =>
            {
                var (client, group) = Caller(ctx);
                if (client == Guid.Empty) { ctx.Response.StatusCode = 400; return; }
                var heartbeat = JsonSerializer.Serialize(new { messageId = Guid.Empty, responseType = "HeartbeatResponse", data = new { } }, GatewayState.Plain);
                await GatewayServer.ServeStream(ctx, st.SeeClient(client, group).Box, 0, "", heartbeat, TimeSpan.FromSeconds(10), st.Stopping);
            });

            app.MapPost("/v1/events/{messageId:guid}/acknowledge", (HttpContext ctx, Guid messageId) =>
            {
                var client = Caller(ctx).Client;
                var done = st.Clients.TryGetValue(client, out var own) && own.Box.Remove(messageId)
                           || st.Clients.Values.Any(c => c.Box.Remove(messageId));
                return done ? Json(new { messageId }) : Error(404, "unknown or already acknowledged event");
            });

            app.MapPost("/v1/events/heartbeat", () => Json(new { instant = DateTime.UtcNow }));

            // ---------- data entries from "another device" (tests and the example) ----------

            app.MapPost("/v1/sessions/{sid:guid}/entries", async (HttpContext ctx, Guid sid) =>
            {
                var s = st.FindSession(sid);
                if (s == null || s.Status == SessionStatus.Closed || s.Status == SessionStatus.Cancelled)
                    return Error(404, "no live session with this id");
                var body = await Body(ctx);
                var type = Bags.Int(body?["type"]);
                var payload = Bags.Text(body?["payload"]);
                if ((type != 2 && type != 3) || string.IsNullOrEmpty(payload)) return Error(400, "type 2 or 3 and a payload are required");
                var now = DateTime.UtcNow;
                var entry = new DataEntry
                {
                    Id = Guid.NewGuid(), SessionId = sid, Type = type, Version = 1, Instant = now, ExpiresOn = now.AddDays(1),
                    Payload = payload, Signature = Bags.Text(body["signature"]) ?? "",
                };
                st.Entries[entry.Id] = entry;
                st.PushRest("DataEntrySubmittedResponse", new { id = entry.Id, sessionId = sid, payload }, s.ApplicantGroup);
                return Json(new { id = entry.Id, instant = now });
            });
        }
    }
}

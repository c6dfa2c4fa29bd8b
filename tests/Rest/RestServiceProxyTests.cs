/*
 * Tests ServiceProxy, the REST gateway client. The tests cover how pushed gateway events become
 * SDK event args, how a SignDataRequestBag is serialized for POST /v1/transactions, how a refused
 * submit is reported, and how the server certificate name is matched. Event tests feed
 * EventResponse objects straight into ProcessEventResponse. HTTP tests start an HttpListener on a
 * free loopback port, run the proxy call on another task, and answer its single request. Each test
 * instance starts its own _proxy in the constructor and stops it in Dispose, while HTTP tests
 * build separate proxies and stop those themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using Nl.Lanmero.Cid.Client.Sdk.Core.Caching;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;
using Nl.Lanmero.Cid.Client.Sdk.Core.Validators;
using Nl.Lanmero.Cid.Client.Sdk.Options;
using Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest;
using Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Event;
using Xunit;
using SignDataRequest = Nl.Lanmero.Cid.Client.Sdk.Core.Types.SignDataRequest;
using SignDataRequestBag = Nl.Lanmero.Cid.Client.Sdk.Core.Types.SignDataRequestBag;
using SignDataRequestBagExtension = Nl.Lanmero.Cid.Sdk.Web.Gateway.Rest.Transaction.SignDataRequestBagExtension;

namespace Security.Tests.Rest
{
    // 007 without a gateway: pushed events go straight into ProcessEventResponse, which the SSE
    // handler calls. The proxy's stream points at an unused port and retries until Dispose stops it.
    public class RestServiceProxyTests : IDisposable
    {
        /// <summary>
        /// Static, so one value serves every test in the process; pushed events carry it and the
        /// assertions compare against it.
        /// </summary>
        private static readonly Guid SessionId = Guid.NewGuid();
        /// <summary>
        /// xUnit creates a new instance for each test case, so every test gets a fresh proxy from
        /// this initializer.
        /// </summary>
        private readonly ServiceProxy _proxy = NewProxy("http://127.0.0.1:1");

        public RestServiceProxyTests() => _proxy.Start(Guid.NewGuid());

        /// <summary>
        /// Stop ends the proxy's event stream, so its retries do not outlive the test.
        /// </summary>
        public void Dispose() => _proxy.Stop();

        /// <summary>
        /// Only the certificate-name test passes a validator and a chain cache; this helper leaves
        /// both arguments null.
        /// </summary>
        private static ServiceProxy NewProxy(string url) =>
            new ServiceProxy(url, null, new NullLogger(), "TestApp", false, null, null, RevocationValidationType.Disabled, Guid.Empty);

        /// <summary>
        /// ResponseType follows the pattern "Gateway.Events.&lt;kind&gt;, Gateway", so
        /// Push("SessionClosedResponse", …) sends "Gateway.Events.SessionClosedResponse, Gateway".
        /// Clone makes the element independent of the JsonDocument it was parsed from.
        /// </summary>
        private void Push(string kind, string data) =>
            _proxy.ProcessEventResponse(new EventResponse
            {
                MessageId = Guid.NewGuid(),
                ResponseType = $"Gateway.Events.{kind}, Gateway",
                Data = JsonDocument.Parse(data).RootElement.Clone()
            });

        [Fact]
        public void SessionOpenedEventGivesSecureElement()
        {
            // The proxy passes these bytes through as base64 without parsing them as certificates,
            // so short arrays are enough.
            byte[] auth = { 1, 2, 3 }, sign = { 4, 5 };
            SessionOpenedEventArgs opened = null;
            _proxy.SessionOpened += (s, e) => opened = e;

            // keyUsage appears once as the number 2 and once as the name "NonRepudiation"; both
            // forms have to parse.
            Push("SessionOpenedResponse", $@"{{""sessionId"":""{SessionId}"",
                ""signerClientCertificates"":[{{""rawData"":""{Convert.ToBase64String(auth)}"",""keyUsage"":2}},
                                              {{""rawData"":""{Convert.ToBase64String(sign)}"",""keyUsage"":""NonRepudiation""}}],
                ""signerAttributes"":[{{""content"":""c"",""domainURA"":""ura"",""certificateType"":""t"",""values"":{{""k"":""v""}}}}],
                ""metaData"":[{{""key"":""m"",""value"":""n""}}]}}");

            Assert.NotNull(opened);
            Assert.Equal(SessionId, opened.SessionId);
            var element = opened.SecureElement;
            // The number 2 comes out as ClientAuthentication, and the certificates keep the order
            // in which they were sent.
            Assert.Equal(new[] { KeyUsage.ClientAuthentication, KeyUsage.NonRepudiation }, element.Certificates.Select(c => c.KeyUsage));
            // AuthenticationCertificate is the ClientAuthentication entry, so its raw value is the
            // auth bytes.
            Assert.Equal(Convert.ToBase64String(auth), element.AuthenticationCertificate.RawValue);
            var attribute = Assert.Single(element.Attributes);
            // domainURA maps to URA and certificateType maps to Type; the values object becomes a
            // dictionary.
            Assert.Equal(("c", "ura", "t", "v"), (attribute.Content, attribute.URA, attribute.Type, attribute.Values["k"]));
            Assert.Equal("n", element.MetaData["m"]);
        }

        [Theory]
        [InlineData("\"ApplicationRequested\"", "ApplicationRequested")]
        [InlineData("\"SignerRequested\"", "SignerRequested")]
        [InlineData("\"Disconnected\"", "Disconnected")]
        [InlineData("\"Expired\"", "SignerRequested")]
        public void SessionClosedEventMapsReason(string reason, string expected)
        {
            SessionClosedEventArgs closed = null;
            _proxy.SessionClosed += (s, e) => closed = e;

            Push("SessionClosedResponse", $@"{{""sessionId"":""{SessionId}"",""reason"":{reason}}}");

            Assert.Equal((SessionId, expected), (closed.SessionId, closed.Reason.ToString()));
        }

        [Theory]
        [InlineData("Cancelled", "SignerCancelled")]
        [InlineData("Expired", "TimedOut")]
        [InlineData("Disconnected", "Disconnected")]
        [InlineData("Opening", "Unknown")]
        public void SessionOpenFailedEventMapsStatus(string status, string expected)
        {
            SessionOpenCancelledEventArgs cancelled = null;
            _proxy.SessionOpenCancelled += (s, e) => cancelled = e;

            Push("SessionOpenFailedResponse", $@"{{""sessionId"":""{SessionId}"",""status"":""{status}""}}");

            Assert.Equal((SessionId, expected), (cancelled.SessionId, cancelled.Reason.ToString()));
        }

        [Theory]
        [InlineData("Cancelled", "SignerCancelled")]
        [InlineData("Rejected", "SignerCancelled")]
        [InlineData("InvalidSignature", "IncorrectSignature")]
        [InlineData("Expired", "TimedOut")]
        [InlineData("SessionClosed", "SessionNotOpen")]
        [InlineData("SessionUnknownOrClosed", "SessionNotOpen")]
        [InlineData("UnknownSigner", "UnknownSigner")]
        [InlineData("Failed", "Error")]
        public void TransactionFailedEventMapsStatus(string status, string expected)
        {
            var transactionId = Guid.NewGuid();
            TransactionCancelledEventArgs cancelled = null;
            _proxy.TransactionCancelled += (s, e) => cancelled = e;

            Push("TransactionFailedResponse", FailedData(transactionId, status));

            // The cancel event carries the session id and the transaction id from the pushed data,
            // as well as the mapped reason.
            Assert.Equal((SessionId, transactionId, expected), (cancelled.SessionId, cancelled.TransactionId, cancelled.Reason.ToString()));
        }

        [Theory]
        [InlineData(false, false)]
        [InlineData(false, true)]
        [InlineData(true, false)]
        [InlineData(true, true)]
        public void TransactionResultGoesToPublicOrInternalCallbacks(bool failed, bool local)
        {
            var transactionId = Guid.NewGuid();
            var calls = new List<string>();
            SignedDataBag signed = null;
            // Four handlers record which route a result took; only one of them may fire for a
            // pushed result.
            _proxy.TransactionFinished += (s, e) => { calls.Add("Finished"); signed = e.SignedDataBag; };
            _proxy.InternalTransactionFinished += (s, e) => { calls.Add("InternalFinished"); signed = e.SignedDataBag; };
            _proxy.TransactionCancelled += (s, e) => calls.Add("Cancelled");
            _proxy.InternalTransactionCancelled += (s, e) => calls.Add("InternalCancelled");
            if (local)
            {
                // The id is recorded before the POST, which fails here: nothing listens on the port.
                Assert.ThrowsAny<Exception>(() => _proxy.SubmitBag(SessionId, Guid.NewGuid(), transactionId, NewBag(), true));
                // Drops any callback that the failed submit raised, so only the pushed event is
                // counted.
                calls.Clear();
            }

            Guid signedId = Guid.NewGuid(), requestId = Guid.NewGuid();
            if (failed)
                Push("TransactionFailedResponse", FailedData(transactionId, "Rejected"));
            else
                Push("TransactionFinishedResponse", $@"{{""transactionId"":""{transactionId}"",""sessionId"":""{SessionId}"",""username"":null,
                    ""signedDataBag"":[{{""key"":""{signedId}"",""value"":{{""id"":""{signedId}"",""signDataRequestId"":""{requestId}"",""data"":""c2ln"",""referenceId"":""ref""}}}}]}}");

            // Example: failed true and local true expect exactly "InternalCancelled"; failed false
            // and local false expect "Finished". Single proves that exactly one of the four
            // handlers ran.
            Assert.Equal((local ? "Internal" : "") + (failed ? "Cancelled" : "Finished"), Assert.Single(calls));
            if (!failed)
                Assert.Equal((transactionId, requestId, "c2ln", "ref"), (signed.TransactionId,
                    signed[signedId].SignDataRequestId, signed[signedId].Data, signed[signedId].ReferenceId));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SerializeWritesTransactionShape(bool bySession)
        {
            var transactionId = Guid.NewGuid();
            var bag = NewBag();
            // NewBag holds one request, and its Id is used both as the content key and as the
            // value's Id.
            var request = bag.Content.Values.Single();
            bag.RequestOptions.SignatureOptions.PropertyBag.Add("p", "q");

            // The two Serialize overloads differ only in the top-level property: a session id
            // writes "SessionId", and a username writes "Username".
            var json = JsonDocument.Parse(bySession
                ? SignDataRequestBagExtension.Serialize(SessionId, transactionId, bag)
                : SignDataRequestBagExtension.Serialize("alice", transactionId, bag)).RootElement;

            Assert.Equal(bySession ? SessionId.ToString() : "alice", json.GetProperty(bySession ? "SessionId" : "Username").GetString());
            var inner = json.GetProperty("SignDataRequestBag");
            Assert.Equal(transactionId, inner.GetProperty("TransactionId").GetGuid());
            var content = Assert.Single(inner.GetProperty("Content").EnumerateArray());
            var value = content.GetProperty("Value");
            // Data and ReferenceId are written exactly as given to the request.
            Assert.Equal((request.Id, request.Id, "ZGF0YQ==", "ref"), (content.GetProperty("Key").GetGuid(),
                value.GetProperty("Id").GetGuid(), value.GetProperty("Data").GetString(), value.GetProperty("ReferenceId").GetString()));
            var options = inner.GetProperty("RequestOptions");
            Assert.Equal(("", "hash-1", "token-3"), (options.GetProperty("CallbackUri").GetString(),
                options.GetProperty("Profile").GetString(), options.GetProperty("OriginalProfile").GetString()));
            // Dates are written in UTC, marked by the trailing "Z".
            Assert.EndsWith("Z", options.GetProperty("ExpirationDate").GetString());
            var signature = options.GetProperty("SignatureOptions");
            Assert.Equal("sha-256", signature.GetProperty("HashAlgorithm").GetString());
            // The key usage filter is serialized as a number, not as an enum name.
            Assert.Equal(2, signature.GetProperty("CertificateFilter").GetProperty("CertificateKeyUsageFilter").GetInt32());
            var property = Assert.Single(signature.GetProperty("PropertyBag").EnumerateArray());
            Assert.Equal(("p", "q"), (property.GetProperty("Key").GetString(), property.GetProperty("Value").GetString()));
            foreach (var display in new[] { "SignatureDisplayOptions", "RequestDisplayOptions" })
                Assert.Equal(JsonValueKind.Array, options.GetProperty(display).GetProperty("PropertyBag").ValueKind);
            Assert.EndsWith("Z", inner.GetProperty("Instant").GetString());
        }

        // NonRepudiation travels as ClientAuthentication plus nonrepudiation=true; the caller's bag is
        // restored once the POST returns, which needs something to answer it: a loopback listener.
        [Theory]
        [InlineData(true, 200)]
        [InlineData(true, 500)]
        [InlineData(false, 200)]
        public async Task NonRepudiationTravelsAsPropertyAndIsRestored(bool bySession, int status)
        {
            // The listener on the free port acts as the gateway, so the proxy's POST gets a real
            // answer.
            var url = $"http://127.0.0.1:{FreePort()}";
            using var listener = new HttpListener();
            listener.Prefixes.Add(url + "/");
            listener.Start();
            var proxy = NewProxy(url);
            TransactionCancelledEventArgs cancelled = null;
            proxy.TransactionCancelled += (s, e) => cancelled = e;
            var bag = NewBag();
            bag.RequestOptions.SignatureOptions.CertificateFilter.CertificateKeyUsageFilter = CertificateKeyUsageFilter.NonRepudiation;
            var transactionId = Guid.NewGuid();

            // SubmitBag blocks until the HTTP response arrives, so it runs on another task while
            // the test answers.
            var submit = bySession ? Task.Run(() => proxy.SubmitBag(SessionId, Guid.NewGuid(), transactionId, bag))
                : Task.Run(() => proxy.SubmitBag("alice", Guid.NewGuid(), transactionId, bag));
            // Waits for the single POST that the submit sends.
            var context = await listener.GetContextAsync();
            var body = JsonDocument.Parse(new StreamReader(context.Request.InputStream).ReadToEnd()).RootElement;
            context.Response.StatusCode = status;
            // Disposing the writer closes the output stream, which completes the response and lets
            // the submit return.
            using (var writer = new StreamWriter(context.Response.OutputStream)) writer.Write("{}");
            await submit;
            listener.Stop();
            proxy.Stop();

            Assert.EndsWith("/v1/transactions", context.Request.Url.AbsolutePath);
            var signature = body.GetProperty("SignDataRequestBag").GetProperty("RequestOptions").GetProperty("SignatureOptions");
            // A NonRepudiation filter goes over the wire as the number 2, with the nonrepudiation
            // property added beside it.
            Assert.Equal(2, signature.GetProperty("CertificateFilter").GetProperty("CertificateKeyUsageFilter").GetInt32());
            Assert.Contains(signature.GetProperty("PropertyBag").EnumerateArray(),
                p => p.GetProperty("Key").GetString() == "nonrepudiation" && p.GetProperty("Value").GetString() == "true");
            // After the submit returns, the caller's bag has its NonRepudiation filter back and an
            // empty property bag, even when the gateway answered 500.
            Assert.Equal(CertificateKeyUsageFilter.NonRepudiation, bag.RequestOptions.SignatureOptions.CertificateFilter.CertificateKeyUsageFilter);
            Assert.Empty(bag.RequestOptions.SignatureOptions.PropertyBag);
            // A 200 raises nothing. A 500 raises TransactionCancelled with reason Error, carrying
            // the submitted session and transaction ids.
            if (status == 200)
                Assert.Null(cancelled);
            else
                Assert.Equal((SessionId, transactionId, "Error"), (cancelled.SessionId, cancelled.TransactionId, cancelled.Reason.ToString()));
        }

        [Fact]
        public void SerializeSendsTheExpirationDateSet()
        {
            var bag = NewBag();
            // A value with milliseconds and Kind Utc checks that the fraction ".678" and the
            // trailing "Z" survive serialization.
            bag.RequestOptions.ExpirationDate = new DateTime(2030, 1, 2, 3, 4, 5, 678, DateTimeKind.Utc);

            var json = JsonDocument.Parse(SignDataRequestBagExtension.Serialize(SessionId, Guid.NewGuid(), bag)).RootElement;

            Assert.Equal("2030-01-02T03:04:05.678Z", json.GetProperty("SignDataRequestBag").GetProperty("RequestOptions").GetProperty("ExpirationDate").GetString());
        }

        // Either local flag posts the bag; a refused POST reaches the callbacks that flag routes to.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task SubmitBagWithLocalFlagPostsAndReportsRefusal(bool local)
        {
            var url = $"http://127.0.0.1:{FreePort()}";
            var proxy = NewProxy(url);
            var calls = new List<string>();
            proxy.TransactionCancelled += (s, e) => calls.Add("Cancelled");
            proxy.InternalTransactionCancelled += (s, e) => calls.Add("InternalCancelled");

            // The gateway answers 500, so exactly one cancel event follows. The local flag chooses
            // its route: true gives InternalCancelled, and false gives Cancelled.
            var path = await Answer(url, () => proxy.SubmitBag(SessionId, Guid.NewGuid(), Guid.NewGuid(), NewBag(), local), 500, "{}");
            proxy.Stop();

            Assert.EndsWith("/v1/transactions", path);
            Assert.Equal(local ? "InternalCancelled" : "Cancelled", Assert.Single(calls));
        }

        // The session resource may lack metaData, as the session-opened event may.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task SessionWithoutMetaDataIsRetrieved(bool secureElement)
        {
            var url = $"http://127.0.0.1:{FreePort()}";
            var proxy = NewProxy(url);
            SecureElement element = null;
            proxy.SecureElementRetrieved += (s, e) => element = e.SecureElement;
            proxy.SessionRetrieved += (s, e) => element = e.SecureElement;

            // Both retrieve calls make one request, answered with a body that has no metaData key.
            await Answer(url, () =>
            {
                if (secureElement) proxy.RetrieveSecureElement(SessionId, Guid.NewGuid());
                else proxy.RetrieveSession(SessionId, Guid.NewGuid());
            }, 200, $@"{{""sessionId"":""{SessionId}"",""signerClientCertificates"":[],""signerAttributes"":[]}}");
            proxy.Stop();

            // A missing metaData gives an empty MetaData collection, not null; Assert.Empty would
            // throw on null.
            Assert.Empty(element.MetaData);
        }

        // The certificate's DNS name (without "www.") must be the host or a parent domain of it.
        [Theory]
        [InlineData("example.com", true)]
        [InlineData("gateway.example.com", true)]
        [InlineData("badexample.com", false)]
        public void ServerCertificateNameMatchesHostOnDotBoundary(string host, bool accepted)
        {
            using var key = ECDsa.Create();
            using var certificate = new CertificateRequest("CN=www.example.com", key, HashAlgorithmName.SHA256)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            // NoWarnings reports no warnings for any certificate, and SslPolicyErrors.None is
            // passed, so the host name decides the result.
            var proxy = new ServiceProxy("http://127.0.0.1:1", null, new NullLogger(), "TestApp", false, new NoWarnings(), new ChainCache(), RevocationValidationType.Disabled, Guid.Empty);
            // The callback is a non-public instance method of the base class, looked up by its
            // exact name; if it were renamed, GetMethod would return null and Invoke would throw.
            var callback = typeof(WebServiceProxyBase).GetMethod("OnServerCertificateValdationCallback", BindingFlags.NonPublic | BindingFlags.Instance);

            Assert.Equal(accepted, callback.Invoke(proxy, new object[] { host, certificate, new X509Chain(), SslPolicyErrors.None }));
        }

        // Runs call while a loopback listener stands in for the gateway, answers the one request the
        // call must make, and gives back that request's path.
        private static async Task<string> Answer(string url, Action call, int status, string body)
        {
            using var listener = new HttpListener();
            listener.Prefixes.Add(url + "/");
            listener.Start();
            // The call starts only after the listener is listening, so its request is queued
            // rather than refused.
            var run = Task.Run(call);
            var request = listener.GetContextAsync();
            // The request must come before the call finishes; if the call ends first, it failed or
            // sent nothing, and the test fails here instead of waiting forever.
            Assert.Same(request, await Task.WhenAny(request, run));
            var context = await request;
            context.Response.StatusCode = status;
            // Closing the output stream completes the response, which the call is waiting for.
            using (var writer = new StreamWriter(context.Response.OutputStream)) writer.Write(body);
            // Awaiting the call surfaces any exception it threw after getting the answer.
            await run;
            return context.Request.Url.AbsolutePath;
        }

        private static string FailedData(Guid transactionId, string status) =>
            $@"{{""transactionId"":""{transactionId}"",""sessionId"":""{SessionId}"",""username"":null,""status"":""{status}""}}";

        private static SignDataRequestBag NewBag()
        {
            var bag = new SignDataRequestBag("hash-1", "sha-256");
            // A single request with fixed data and the reference "ref", which the serialization
            // tests expect back unchanged.
            bag.Add(new SignDataRequest(Guid.NewGuid(), "ZGF0YQ==", "ref"));
            return bag;
        }

        private static int FreePort()
        {
            // Port 0 makes the system choose a free loopback port, which is released at once so
            // the HttpListener can bind it.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            try { return ((IPEndPoint)socket.LocalEndpoint).Port; } finally { socket.Stop(); }
        }

        /// <summary>
        /// Returns an empty warning list from every overload, whatever certificate it is given.
        /// </summary>
        private sealed class NoWarnings : ICertificateValidator
        {
            public List<Nl.Lanmero.Cid.Client.Sdk.CertificateWarning> Validate(byte[] certificateBytes) => new();
            public List<Nl.Lanmero.Cid.Client.Sdk.CertificateWarning> Validate(string certificate) => new();
            public List<Nl.Lanmero.Cid.Client.Sdk.CertificateWarning> Validate(X509Certificate2 certificate) => new();
        }

        /// <summary>
        /// Discards every message; LogLevel is the enum's default value.
        /// </summary>
        internal sealed class NullLogger : ILogger
        {
            public void LogError(string message) { }
            public void LogError(string message, Exception exception) { }
            public void LogVerbose(string message) { }
            public Nl.Lanmero.Cid.Client.Sdk.LogLevel LogLevel => default;
            public void Dispose() { }
        }
    }
}

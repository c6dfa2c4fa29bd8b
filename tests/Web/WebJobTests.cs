/*
 * Integration tests that drive the applicant's web jobs end to end through WebHarness: instance
 * start and disposal, logging, detached and attached sessions, signing and its cancel reasons,
 * signature validation, secure element retrieval, diagnostics, data entries and the SignalR path.
 * SignAsync and SignCancelledAsync subscribe to the transaction events before calling the sign
 * delegate, then wait for the outcome. The last tests exercise SignalR parts directly: one against
 * a local HTTPS server to see which certificate reaches the validator, one against a fake hub
 * proxy to time ping replies. All tests share one collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Hubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nl.Lanmero.Cid.Client.Sdk;
using Nl.Lanmero.Cid.Client.Sdk.Core;
using Nl.Lanmero.Cid.Client.Sdk.Core.Caching;
using Nl.Lanmero.Cid.Client.Sdk.Core.Lib;
using Nl.Lanmero.Cid.Client.Sdk.Core.Validators;
using Nl.Lanmero.Cid.Client.Sdk.Options;
using Nl.Lanmero.Cid.Client.Sdk.Web;
using Nl.Lanmero.Cid.Sdk.Web.Gateway.Signal;
using Xunit;
using SignalServiceProxy = Nl.Lanmero.Cid.Sdk.Web.Gateway.Signal.ServiceProxy;

namespace Security.Tests.Web
{
    /// <summary>
    /// With DisableParallelization, tests in this collection run neither in parallel with each
    /// other nor alongside any other collection.
    /// </summary>
    [CollectionDefinition("Web", DisableParallelization = true)]
    public class WebCollection
    {
    }

    /// <summary>
    /// The web jobs through Web.InstanceManager against the gateway stand-in, with the SDK's own
    /// client mode as the remote signer.
    /// </summary>
    [Collection("Web")]
    public class WebJobTests
    {
        /// <summary>
        /// A minimal SAML assertion used as the data for the token-2 profile; a signed result is
        /// expected to come back as XML containing a ds:SignatureValue element.
        /// </summary>
        private const string Token2Document =
            "<saml:Assertion xmlns:saml=\"urn:oasis:names:tc:SAML:2.0:assertion\" ID=\"_a1\" Version=\"2.0\">" +
            "<saml:Issuer>issuer</saml:Issuer><saml:Subject><saml:NameID>someone</saml:NameID></saml:Subject></saml:Assertion>";

        /// <summary>
        /// By default the bag holds one request, referenced "ref-1", whose data is the base64
        /// SHA-256 digest of the UTF-8 text "document": 32 bytes, or 44 base64 characters. This
        /// matches the declared "sha-256", and SignSubmittedBag signs those bytes as they are.
        /// </summary>
        private static SignDataRequestBag Bag(string profile = "hash-1", string data = null)
        {
            var bag = new SignDataRequestBag(profile, "sha-256");
            bag.Add(new SignDataRequest(data ?? Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes("document"))), "ref-1"));
            return bag;
        }

        /// <summary>
        /// Both outcome events are subscribed before the sign call. WhenAny yields whichever task
        /// completes first; if it is the cancellation, the assert message carries the reason.
        /// Reading Result is safe here because the compared task has completed.
        /// </summary>
        private static async Task<TransactionFinishedEventArgs> SignAsync(IInstanceManager manager, Func<ITransactionManager, Guid> sign)
        {
            var finished = Events.Next<TransactionFinishedEventArgs>(h => manager.TransactionManager.TransactionActionFinished += (s, e) => h(e));
            var cancelled = Events.Next<TransactionCancelledEventArgs>(h => manager.TransactionManager.TransactionActionCancelled += (s, e) => h(e));
            var transactionId = sign(manager.TransactionManager);
            // WaitAsync applies the harness timeout to WhenAny, so a transaction that neither
            // finishes nor cancels fails the test with a TimeoutException.
            var first = await Task.WhenAny(finished, cancelled).WaitAsync(WebHarness.Timeout);
            Assert.True(first == finished, first == cancelled ? "cancelled: " + cancelled.Result.Reason : null);
            Assert.Equal(transactionId, finished.Result.TransactionId);
            return finished.Result;
        }

        /// <summary>
        /// Only cancellation is awaited; a transaction that finishes instead makes this wait time
        /// out.
        /// </summary>
        private static async Task<TransactionCancelledReason> SignCancelledAsync(IInstanceManager manager, Func<ITransactionManager, Guid> sign)
        {
            var cancelled = Events.Next<TransactionCancelledEventArgs>(h => manager.TransactionManager.TransactionActionCancelled += (s, e) => h(e));
            sign(manager.TransactionManager);
            return (await cancelled.WaitAsync(WebHarness.Timeout)).Reason;
        }

        [Fact]
        public async Task SetUpInstanceAndDispose()
        {
            await using var harness = await WebHarness.StartAsync();
            // The applicant's instance name is kept so the test can try to initialize and use that
            // name again.
            var name = ((InstanceManager)harness.Applicant).InstanceName;
            Assert.NotNull(harness.Applicant.SessionManager);
            Assert.False(string.IsNullOrEmpty(harness.Applicant.Version));
            // A second Initialize under a name that is already running throws InvocationException.
            Assert.Throws<InvocationException>(() => InstanceManager.Initialize(
                new Configuration(harness.Gateway.Address.ToString(), harness.ApplicantCertificate, "TestApp"), name));
            Assert.Throws<InvocationException>(() => InstanceManager.Instance("never-initialized").SessionManager);

            harness.Applicant.Dispose();
            // After Dispose, the old name behaves like one that was never initialized.
            Assert.Throws<InvocationException>(() => InstanceManager.Instance(name).SessionManager);

            // A failed start leaves the name free, and a handle from before the name was started
            // again leaves the new start alone.
            var again = "again-" + Guid.NewGuid();
            var configuration = new Configuration(harness.Gateway.Address.ToString(), harness.ApplicantCertificate, "TestApp");
            // An unparseable URL makes Initialize throw UriFormatException; the next line shows
            // the name is still free afterwards.
            Assert.Throws<UriFormatException>(() => InstanceManager.Initialize(new Configuration("not a url", harness.ApplicantCertificate, "TestApp"), again));
            InstanceManager.Initialize(configuration, again);
            var stale = InstanceManager.Instance(again);
            InstanceManager.Instance(again).Dispose();
            InstanceManager.Initialize(configuration, again);
            // stale refers to the first start, which was disposed through another handle;
            // disposing it again must leave the second start working, as the SessionManager read
            // below shows.
            stale.Dispose();
            using var current = InstanceManager.Instance(again);
            Assert.NotNull(current.SessionManager);
        }

        [Fact]
        public async Task LogsToFileAndEventsAtTheConfiguredLevel()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var levels = new System.Collections.Concurrent.ConcurrentBag<LogLevel>();
            // With LogLevel set to Error, the handler records the level of each log event. A
            // concurrent bag is used because the handler may be called from SDK threads.
            await using (var harness = await WebHarness.StartAsync(configure: c => { c.LogLevel = LogLevel.Error; c.LogEventHandler = (s, e) => levels.Add(e.LogLevel); }))
            {
                // A signature that does not verify is logged as an error.
                var certificate = Convert.ToBase64String(harness.ApplicantCertificate.RawData);
                // A signature of only three bytes ("AAAA") cannot verify against a 32-byte digest,
                // so validation fails and logs an error.
                harness.Applicant.ValidationManager.Validate(new ValidationRequest("hash-1", "sha-256", "AAAA", certificate, Convert.ToBase64String(new byte[32])));
                // Logging happens off the calling thread, so the test polls; SpinUntil returns
                // false when the timeout passes, which fails the assert.
                Assert.True(SpinWait.SpinUntil(() => levels.Contains(LogLevel.Error), WebHarness.Timeout));
            }

            // Checked after the harness is disposed, so every event from that run has been
            // collected; none may be Verbose, since the level was raised to Error.
            Assert.DoesNotContain(LogLevel.Verbose, levels);

            // The expected file name is the configured prefix followed by a fixed name.
            var file = Path.Combine(folder, "web-Nl.Lanmero.Cid.Client.Sdk.log");
            await using (await WebHarness.StartAsync(configure: c => { c.LogTarget = LogTarget.File; c.LogPath = folder; c.LogFilePrefix = "web-"; }))
            {
                // Polls until the file exists and holds the startup line that names the
                // application.
                Assert.True(SpinWait.SpinUntil(() => File.Exists(file) && File.ReadAllText(file).Contains("Application name: TestApp"), WebHarness.Timeout));
            }
        }

        [Fact]
        public async Task OpenDetachedSessionWithTheRemoteSigner()
        {
            await using var harness = await WebHarness.StartAsync();
            var (sessionId, opened, information) = await harness.OpenDetachedAsync();

            Assert.Equal(sessionId, opened.SessionId);
            // Trusted holds because the signer validated the applicant's certificate online
            // through the harness's OCSP responder.
            Assert.True(information.Trusted);
            Assert.Equal("TestApp", information.ApplicationName);
            Assert.Equal(2, opened.SecureElement.Certificates.Count);
            // Maps each certificate's key usage to the CN it was issued with: ClientAuthentication
            // to "Test Signer auth", anything else to "Test Signer sign".
            Assert.All(opened.SecureElement.Certificates, c => Assert.Equal("Test Signer " + (c.KeyUsage == KeyUsage.ClientAuthentication ? "auth" : "sign"), c.ParsedFields["CN"]));
            // The only warning is RevocationNotChecked, because the harness turns the applicant's
            // revocation checks off.
            Assert.All(opened.SecureElement.Certificates, c => Assert.Equal(new[] { CertificateWarning.RevocationNotChecked }, c.Warnings));

            var cancelled = Events.Next<SessionOpenCancelledEventArgs>(h => harness.Applicant.SessionManager.SessionOpenCancelled += (s, e) => h(e));
            // Uses the parameter overload of OpenDetached, so both overloads are exercised, and
            // the signer rejects.
            await harness.OpenDetachedAsync(accept: false, parameters: new StringDictionary { { "Ura", "12345678" } });
            Assert.Equal(SessionOpenCancelledReason.SignerCancelled, (await cancelled.WaitAsync(WebHarness.Timeout)).Reason);
        }

        [Fact]
        public async Task SignInASessionThroughTheRemoteSignerAndTheSoftCertificate()
        {
            await using var harness = await WebHarness.StartAsync();
            var (sessionId, _, _) = await harness.OpenDetachedAsync();

            var hash = await SignAsync(harness.Applicant, t => t.Sign(sessionId, Bag()));
            // Except removes RevocationNotChecked, so any other warning fails the test.
            Assert.Empty(hash.CertificateWarnings.Except(new[] { CertificateWarning.RevocationNotChecked }));
            var token = await SignAsync(harness.Applicant, t => t.Sign(sessionId, Bag("token-2", Token2Document)));
            Assert.Contains("<ds:SignatureValue>", token.SignedDataBag.Values.Single().Data);

            var opened = Events.Next<SessionOpenedEventArgs>(h => harness.Applicant.SessionManager.SessionOpened += (s, e) => h(e));
            // The soft certificate is issued under the applicant CA with its private key attached,
            // so it can sign directly without the remote signer.
            var softSessionId = harness.Applicant.SessionManager.OpenAttached(TestCertificates.Issue(harness.ApplicantAuthority, "CN=Soft", X509KeyUsageFlags.NonRepudiation));
            await opened.WaitAsync(WebHarness.Timeout);
            await SignAsync(harness.Applicant, t => t.Sign(softSessionId, Bag("token-2", Token2Document)));

            // Each call tests one cancel reason: an unknown profile, a session id that was never
            // opened, and a broken signature.
            Assert.Equal(TransactionCancelledReason.IncorrectProfile, await SignCancelledAsync(harness.Applicant, t => t.Sign(sessionId, Bag("token-9"))));
            Assert.Equal(TransactionCancelledReason.SessionNotOpen, await SignCancelledAsync(harness.Applicant, t => t.Sign(Guid.NewGuid(), Bag())));
            // Set last because it stays on for every later bag from this harness.
            harness.CorruptSignatures = true;
            Assert.Equal(TransactionCancelledReason.IncorrectSignature, await SignCancelledAsync(harness.Applicant, t => t.Sign(sessionId, Bag())));
        }

        [Fact]
        public async Task OpenAttachedWithASoftCertificate()
        {
            await using var harness = await WebHarness.StartAsync();
            var opened = Events.Next<SessionOpenedEventArgs>(h => harness.Applicant.SessionManager.SessionOpened += (s, e) => h(e));
            var sessionId = harness.Applicant.SessionManager.OpenAttached(harness.ApplicantCertificate);
            var result = await opened.WaitAsync(WebHarness.Timeout);
            Assert.Equal(sessionId, result.SessionId);
            // The attached certificate is reported as NonRepudiation, even though
            // ApplicantCertificate was issued with DigitalSignature key usage.
            Assert.Equal(KeyUsage.NonRepudiation, result.SecureElement.Certificates.Single().KeyUsage);

            var cancelled = Events.Next<SessionOpenCancelledEventArgs>(h => harness.Applicant.SessionManager.SessionOpenCancelled += (s, e) => h(e));
            // A certificate rebuilt from RawData carries no private key, so nothing can sign with
            // it and the open is cancelled.
            harness.Applicant.SessionManager.OpenAttached(new X509Certificate2(harness.ApplicantCertificate.RawData));
            Assert.Equal(SessionOpenCancelledReason.SecureElementUnavailable, (await cancelled.WaitAsync(WebHarness.Timeout)).Reason);
        }

        [Fact]
        public async Task SignBySignerUserName()
        {
            await using var harness = await WebHarness.StartAsync();
            await harness.OpenDetachedAsync();

            // The signer is named by the lowercase form of the signing certificate's CN "Test
            // Signer sign", which is accepted. No session id was given, so the result carries
            // Guid.Empty.
            var result = await SignAsync(harness.Applicant, t => t.Sign("test signer sign", Bag()));
            Assert.Equal(Guid.Empty, result.SessionId);
            Assert.Single(result.SignedDataBag);
            // An empty name and a name that matches no certificate both cancel with UnknownSigner.
            Assert.Equal(TransactionCancelledReason.UnknownSigner, await SignCancelledAsync(harness.Applicant, t => t.Sign("", Bag())));
            Assert.Equal(TransactionCancelledReason.UnknownSigner, await SignCancelledAsync(harness.Applicant, t => t.Sign("someone else", Bag())));
        }

        [Fact]
        public async Task CloseASession()
        {
            await using var harness = await WebHarness.StartAsync();
            var (sessionId, _, _) = await harness.OpenDetachedAsync();
            var closed = Events.Next<SessionClosedEventArgs>(h => harness.Applicant.SessionManager.SessionClosed += (s, e) => h(e));
            // Both sides are subscribed before Close; closing on the applicant side must also
            // reach the signer, with the same reason.
            var signerClosed = Events.Next<SessionClosedEventArgs>(h => harness.Signer.SessionClient.SessionClosed += (s, e) => h(e));
            harness.Applicant.SessionManager.Close(sessionId);
            var result = await closed.WaitAsync(WebHarness.Timeout);
            Assert.Equal(sessionId, result.SessionId);
            Assert.Equal(SessionClosedReason.ApplicationRequested, result.Reason);
            Assert.Equal(SessionClosedReason.ApplicationRequested, (await signerClosed.WaitAsync(WebHarness.Timeout)).Reason);
        }

        [Fact]
        public async Task ValidateAReturnedSignature()
        {
            await using var harness = await WebHarness.StartAsync();
            var (sessionId, _, _) = await harness.OpenDetachedAsync();
            var bag = Bag();
            var signed = (await SignAsync(harness.Applicant, t => t.Sign(sessionId, bag))).SignedDataBag.Values.Single();
            var certificate = Convert.ToBase64String(harness.SignerCertificates.Authentication.RawData);
            var validation = harness.Applicant.ValidationManager;

            var finished = Events.Next<ValidationFinishedEventArgs>(h => validation.ValidationActionFinished += (s, e) => h(e));
            // The request carries the profile, hash algorithm, returned signature, signer
            // certificate and the original digest that was signed.
            var id = validation.Validate(new ValidationRequest("hash-1", "sha-256", signed.Data, certificate, bag.Content.Values.Single().Data));
            var result = await finished.WaitAsync(WebHarness.Timeout);
            Assert.Equal(id, result.InvocationId);
            Assert.Equal(new[] { CertificateWarning.RevocationNotChecked }, result.CertificateWarnings);

            // Each case changes one input from the valid request above: a digest that was never
            // signed, an unknown profile, an unsupported algorithm, and a certificate string that
            // is not base64.
            foreach (var (request, reason) in new[]
            {
                (new ValidationRequest("hash-1", "sha-256", signed.Data, certificate, Bag("hash-1", Convert.ToBase64String(new byte[32])).Content.Values.Single().Data), ValidationCancelledReason.IncorrectSignature),
                (new ValidationRequest("token-9", "sha-256", signed.Data, certificate, ""), ValidationCancelledReason.IncorrectProfile),
                (new ValidationRequest("hash-1", "md5", signed.Data, certificate, ""), ValidationCancelledReason.IncorrectAlgorithm),
                (new ValidationRequest("hash-1", "sha-256", signed.Data, "not base64!", bag.Content.Values.Single().Data), ValidationCancelledReason.InvalidCertificate),
            })
            {
                // A new subscription per case; tasks from earlier cases have already completed and
                // ignore later events.
                var cancelled = Events.Next<ValidationCancelledEventArgs>(h => validation.ValidationActionCancelled += (s, e) => h(e));
                validation.Validate(request);
                Assert.Equal(reason, (await cancelled.WaitAsync(WebHarness.Timeout)).Reason);
            }
        }

        [Fact]
        public async Task RetrieveTheSignersSecureElement()
        {
            await using var harness = await WebHarness.StartAsync();
            var (sessionId, _, _) = await harness.OpenDetachedAsync();
            var retrieved = Events.Next<SecureElementRetrievedEventArgs>(h => harness.Applicant.SecureElementStore.SecureElementRetrieved += (s, e) => h(e));
            // Retrieve takes the applicant's session id; the element must list both signer
            // certificates, each with parsed fields.
            harness.Applicant.SecureElementStore.Retrieve(sessionId);
            var element = (await retrieved.WaitAsync(WebHarness.Timeout)).SecureElement;
            Assert.Equal(2, element.Certificates.Count);
            Assert.All(element.Certificates, c => Assert.NotEmpty(c.ParsedFields));
        }

        [Fact]
        public async Task DiagnoseTheRestProxy()
        {
            await using var harness = await WebHarness.StartAsync();
            var retrieved = Events.Next<DiagnoseInformationRetrievedEventArgs>(h => harness.Applicant.DiagnoseProvider.DiagnoseInformationRetrieved += (s, e) => h(e));
            harness.Applicant.DiagnoseProvider.RequestDiagnoseInformation();
            var information = (await retrieved.WaitAsync(WebHarness.Timeout)).DiagnoseInformation;
            // Passes if at least one diagnostic key starts with "Server".
            Assert.Contains(information.Keys, k => k.StartsWith("Server"));
        }

        [Fact]
        public async Task DataEntriesFromAnotherDevice()
        {
            await using var harness = await WebHarness.StartAsync();
            var (sessionId, _, _) = await harness.OpenDetachedAsync();
            var data = harness.Applicant.DataManager;
            // The assertion sent in the data entry; its Zorgaanbieder attribute value contains
            // "12345", which the signed bag of the retrieved entry is checked for below.
            const string widToken =
                "<saml:Assertion xmlns:saml=\"urn:oasis:names:tc:SAML:2.0:assertion\" ID=\"_w1\"><saml:Issuer>device</saml:Issuer>" +
                "<saml:Subject><saml:NameID>patient-1</saml:NameID></saml:Subject><saml:AuthnStatement AuthnInstant=\"2026-01-01T00:00:00Z\"/>" +
                "<saml:AttributeStatement><saml:Attribute Name=\"Zorgaanbieder\"><saml:AttributeValue>urn:oid:1:12345</saml:AttributeValue></saml:Attribute>" +
                "</saml:AttributeStatement><saml:Advice>{1}</saml:Advice></saml:Assertion>";
            // Encrypted to the applicant's public key, so only the applicant, holding the private
            // key, can read it. Quotes in the token are escaped so it stays a valid JSON string
            // value.
            var encrypted = CryptoAesRsa.Encrypt(harness.ApplicantCertificate.GetRSAPublicKey(),
                Encoding.UTF8.GetBytes("{\"attributes\":{\"name\":\"Jansen\"},\"token\":\"" + widToken.Replace("\"", "\\\"") + "\"}"));
            // The payload is the encrypted data, the encrypted AES key and the IV, each base64,
            // joined by "::", and the whole string base64-encoded once more.
            var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("::",
                Convert.ToBase64String(encrypted.encryptedData), Convert.ToBase64String(encrypted.encryptedAesKey), Convert.ToBase64String(encrypted.iv))));

            var received = Events.Next<DataEntryReceivedEventArgs>(h => data.DataEntryReceived += (s, e) => h(e));
            // The gateway returns the new entry's id, which the lookups below use.
            var entryId = await harness.Gateway.PostDataEntryAsync(sessionId, (int)DataEntryType.WidData, payload, "ZW50cnktc2lnbmF0dXJl");
            // The applicant decrypts the entry on arrival and exposes its JSON attributes, so
            // "name" reads back as "Jansen".
            Assert.Equal("Jansen", (await received.WaitAsync(WebHarness.Timeout)).Attributes["name"]);

            var entries = Events.Next<DataEntriesRetrievedEventArgs>(h => data.DataEntriesRetrieved += (s, e) => h(e));
            data.GetDataEntries(sessionId);
            Assert.Contains(entryId, (await entries.WaitAsync(WebHarness.Timeout)).DataEntries.Keys);

            var retrieved = Events.Next<DataEntryRetrievedEventArgs>(h => data.DataEntryRetrieved += (s, e) => h(e));
            data.GetDataEntry(sessionId, entryId);
            var entry = await retrieved.WaitAsync(WebHarness.Timeout);
            Assert.Equal("Jansen", entry.Attributes["name"]);
            Assert.Contains("12345", entry.SignedBag.Values.Single().Data);

            var cancelled = Events.Next<DataEntriesRetrieveCancelledEventArgs>(h => data.DataEntriesCancelled += (s, e) => h(e));
            // A session id that was never opened cancels the lookup with SessionNotOpen.
            data.GetDataEntries(Guid.NewGuid());
            Assert.Equal(DataEntriesRetrieveCancelledReason.SessionNotOpen, (await cancelled.WaitAsync(WebHarness.Timeout)).Reason);
        }

        [Fact]
        public async Task SignAsTheSignerOverSignalR()
        {
            // The signer talks to the gateway over SignalR instead of REST.
            await using var harness = await WebHarness.StartAsync(Protocol.SIGNAL);
            // Subscribed before the handshake so the signer's own SessionOpened event is not
            // missed.
            var signerOpened = Events.Next<SessionOpenedEventArgs>(h => harness.Signer.SessionClient.SessionOpened += (s, e) => h(e));
            var (sessionId, opened, information) = await harness.OpenDetachedAsync();
            Assert.True(information.Trusted);
            Assert.Equal(2, opened.SecureElement.Certificates.Count);
            Assert.Equal(information.SessionId, (await signerOpened.WaitAsync(WebHarness.Timeout)).SessionId);

            await SignAsync(harness.Applicant, t => t.Sign(sessionId, Bag()));

            var closed = Events.Next<SessionClosedEventArgs>(h => harness.Applicant.SessionManager.SessionClosed += (s, e) => h(e));
            // Closing from the signer side must reach the applicant with SignerRequested as the
            // reason.
            harness.Signer.SessionClient.Close(information.SessionId);
            Assert.Equal(SessionClosedReason.SignerRequested, (await closed.WaitAsync(WebHarness.Timeout)).Reason);

            var cancelled = Events.Next<SessionOpenCancelledEventArgs>(h => harness.Applicant.SessionManager.SessionOpenCancelled += (s, e) => h(e));
            await harness.OpenDetachedAsync(accept: false);
            Assert.Equal(SessionOpenCancelledReason.SignerCancelled, (await cancelled.WaitAsync(WebHarness.Timeout)).Reason);
        }

        [Fact]
        public async Task SignalRChecksTheGatewayCertificateOverHttps()
        {
            // A self-signed certificate whose CN is the loopback address serves as the HTTPS
            // server certificate.
            using var certificate = TestCertificates.Authority("CN=127.0.0.1", RSA.Create(2048));
            var builder = WebApplication.CreateSlimBuilder();
            // Port 0 lets Kestrel choose a free port; gateway.Urls reports the one actually bound.
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(certificate)));
            await using var gateway = builder.Build();
            await gateway.StartAsync();
            var validator = new RecordingValidator();

            // RecordingValidator is passed as the certificate validator, and revocation checking
            // is disabled.
            var proxy = new SignalServiceProxy(gateway.Urls.Single(), null, new Rest.RestServiceProxyTests.NullLogger(), "TestSigner", false, validator, new ChainCache(),
                RevocationValidationType.Disabled, Guid.Empty);
            proxy.Start(Guid.NewGuid());
            proxy.Stop();
            // Passes only if the server's own certificate, matched by thumbprint, reached the
            // validator during Start.
            Assert.Contains(validator.Checked, c => c.Thumbprint == certificate.Thumbprint);
        }

        [Fact]
        public void SignalRPingWaitsForItsOwnReply()
        {
            // Ping's result must lie between 150 and 5000. PingHub raises an unrelated ping at
            // once and the matching one 200 ms later, so a value below 150 would mean the
            // unrelated ping was taken as the reply.
            Assert.InRange(new PingHelper(new PingHub()).Ping(), 150, 5000);
        }

        private sealed class RecordingValidator : ICertificateValidator
        {
            /// <summary>
            /// Only the X509Certificate2 overload below adds to this list; the byte and string
            /// overloads record nothing.
            /// </summary>
            public readonly List<X509Certificate2> Checked = new List<X509Certificate2>();
            public List<CertificateWarning> Validate(byte[] certificateBytes) => new List<CertificateWarning>();
            public List<CertificateWarning> Validate(string certificate) => new List<CertificateWarning>();
            public List<CertificateWarning> Validate(X509Certificate2 certificate)
            {
                Checked.Add(certificate);
                return new List<CertificateWarning>();
            }
        }

        /// <summary>A hub on which another client's ping arrives first, and the reply to this one 200 ms later.</summary>
        private sealed class PingHub : IHubProxy
        {
            /// <summary>
            /// A HubProxy with no connection serves only to hold subscriptions and raise events to
            /// them through InvokeEvent.
            /// </summary>
            private readonly HubProxy _hub = new HubProxy(null, "ApplicationHub");
            public JToken this[string name] { get => null; set { } }
            public JsonSerializer JsonSerializer { get; } = new JsonSerializer();
            public Subscription Subscribe(string eventName) => _hub.Subscribe(eventName);
            public Task Invoke(string method, params object[] args) => Task.CompletedTask;
            public Task Invoke<T>(string method, Action<T> onProgress, params object[] args) => Task.CompletedTask;
            public Task<TResult> Invoke<TResult, TProgress>(string method, Action<TProgress> onProgress, params object[] args) => Task.FromResult(default(TResult));

            public Task<T> Invoke<T>(string method, params object[] args)
            {
                // Raises a ping carrying a fresh GUID at once, then after 200 ms one carrying
                // args[0], which is taken as this ping's own id, and returns a default result
                // without waiting.
                _hub.InvokeEvent("Ping", new[] { JToken.FromObject(Guid.NewGuid()) });
                Task.Delay(200).ContinueWith(_ => _hub.InvokeEvent("Ping", new[] { JToken.FromObject(args[0]) }));
                return Task.FromResult(default(T));
            }
        }
    }
}

/*
 * Starts a complete test setup: a gateway server, an applicant instance, and a signer instance in
 * client mode, with certificate authorities arranged so each side trusts the other's certificates.
 * StartAsync builds the applicant's CA, OCSP responder and certificate first, because the
 * certificate must carry the responder URL. It then initializes the applicant and the signer under
 * unique instance names and hooks the signer's TransactionSubmitted event to SignSubmittedBag,
 * which answers sign requests with raw RSA signatures. OpenDetachedAsync drives the session
 * handshake between both sides, and Events.Next turns a one-shot event into an awaitable task.
 * DisposeAsync releases both instances, then the gateway and the responder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Nl.Lanmero.Cid.Client.Sdk;
using Nl.Lanmero.Cid.Client.Sdk.Options;
using Nl.Lanmero.Cid.Client.Sdk.Web;
using Security.Stubs.Gateway;
using Environment = Nl.Lanmero.Cid.Client.Sdk.Environment;

namespace Security.Tests.Web
{
    /// <summary>
    /// The gateway stand-in, an applicant started through Web.InstanceManager.Initialize, and a
    /// remote signer played by the SDK's own client mode (InitializeClient) over REST or SignalR.
    /// </summary>
    internal sealed class WebHarness : IAsyncDisposable
    {
        /// <summary>
        /// Shared upper bound for every event wait in these tests; WaitAsync throws a
        /// TimeoutException once it passes.
        /// </summary>
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Random suffixes keep instance names unique per harness, since InstanceManager addresses
        /// instances by name and rejects a second Initialize under a name already in use.
        /// </summary>
        private readonly string _applicantName = "app-" + Guid.NewGuid();
        private readonly string _signerName = "signer-" + Guid.NewGuid();

        private OcspResponder _ocspResponder;

        public GatewayServer Gateway { get; private set; }
        public X509Certificate2 ApplicantAuthority { get; private set; }
        public X509Certificate2 ApplicantCertificate { get; private set; }
        /// <summary>
        /// Created during construction, so the signer CA and both signer certificates exist before
        /// StartAsync builds either configuration.
        /// </summary>
        public TestCertificates.SignerSet SignerCertificates { get; } = new TestCertificates.SignerSet("CN=TEST UZI-register Zorgverlener CA");
        public IInstanceManager Applicant { get; private set; }
        public IClientInstanceManager Signer { get; private set; }

        /// <summary>Set by a test to make the signer return a broken signature.</summary>
        public bool CorruptSignatures { get; set; }

        public static async Task<WebHarness> StartAsync(Protocol signerProtocol = Protocol.REST, Action<Configuration> configure = null)
        {
            // The gateway is started first because both configurations below need its address.
            var harness = new WebHarness { Gateway = await GatewayServer.StartAsync() };
            var url = harness.Gateway.Address.ToString();

            // The applicant's certificate comes from a CA the signer trusts, with a loopback OCSP
            // responder, so the signer can find the applicant's signed nonce trusted.
            var authorityKey = RSA.Create(2048);
            harness.ApplicantAuthority = TestCertificates.Authority("CN=Test Applicant CA", authorityKey);
            harness._ocspResponder = new OcspResponder(harness.ApplicantAuthority, authorityKey);
            harness.ApplicantCertificate = TestCertificates.Issue(harness.ApplicantAuthority, "CN=Test Applicant", X509KeyUsageFlags.DigitalSignature,
                new X509AuthorityInformationAccessExtension(new[] { harness._ocspResponder.Url }, null));

            var configuration = new Configuration(url, harness.ApplicantCertificate, "TestApp", LogLevel.Verbose, LogTarget.Event, "",
                new X509Certificate2Collection(harness.SignerCertificates.Authority));
            // The applicant does not check revocation of signer certificates; no OCSP responder is
            // set up for the signer CA. This is why the tests expect a RevocationNotChecked
            // warning on signer certificates.
            configuration.SignatureValidationOptions.RevocationValidationType = RevocationValidationType.Disabled;
            // Runs after the defaults are set, so a test can override any of them, including the
            // revocation setting, before Initialize uses the configuration.
            configure?.Invoke(configuration);
            InstanceManager.Initialize(configuration, harness._applicantName);
            harness.Applicant = InstanceManager.Instance(harness._applicantName);

            var signerConfiguration = new Configuration(url, harness.SignerCertificates.Authentication, "TestSigner", LogLevel.Verbose, LogTarget.Event, "",
                new X509Certificate2Collection(harness.ApplicantAuthority));
            // The signer checks the applicant's certificate online, reaching the OcspResponder
            // through the authority information access extension added to that certificate.
            signerConfiguration.SignatureValidationOptions.RevocationValidationType = RevocationValidationType.Online;
            // The environment code "T" must match the code OpenDetachedAsync passes to
            // RetrieveNonceInformation.
            var environments = new Dictionary<string, Environment> { { "T", new Environment { Code = "T", Protocol = signerProtocol, Url = url } } };
            InstanceManager.InitializeClient(signerConfiguration, environments, harness._signerName);
            // The cast holds because this name was registered through InitializeClient.
            harness.Signer = (IClientInstanceManager)InstanceManager.Instance(harness._signerName);
            // Subscribed only after Signer is assigned, since the handler submits its result
            // through Signer.TransactionClient.
            harness.Signer.TransactionClient.TransactionSubmitted += harness.SignSubmittedBag;
            return harness;
        }

        /// <summary>
        /// Signs each request as a remote signer does: the data is a ready hash, signed PKCS#1 with
        /// the signing key when the applicant's certificate filter asks for it or the bag asks for
        /// the qualified key, else with the authentication key.
        /// </summary>
        private void SignSubmittedBag(object sender, TransactionSubmittedEventArgs eventArgs)
        {
            var bag = eventArgs.SignDataRequestBag;
            var options = bag.RequestOptions.SignatureOptions;
            // Worked cases: a NonRepudiation key-usage filter selects the signing key; a
            // PropertyBag entry "qualified" equal to exactly "true" also selects it; "True", a
            // missing entry or any other filter falls back to the authentication key.
            var key = options.CertificateFilter.CertificateKeyUsageFilter == CertificateKeyUsageFilter.NonRepudiation
                || (options.PropertyBag.TryGetValue("qualified", out var qualified) && qualified == "true")
                ? SignerCertificates.Signing : SignerCertificates.Authentication;
            // Any hash name other than exactly "sha-1" is signed as SHA-256, including names this
            // code does not know.
            var algorithm = bag.HashAlgorithm == "sha-1" ? HashAlgorithmName.SHA1 : HashAlgorithmName.SHA256;
            var signed = new SignedDataBag { TransactionId = eventArgs.TransactionId };
            foreach (var request in bag.Content.Values)
            {
                // SignHash treats the decoded bytes as a finished digest and does not hash them
                // again, so Data must already be a digest of the length the algorithm expects,
                // such as 32 bytes for SHA-256.
                var signature = key.GetRSAPrivateKey().SignHash(Convert.FromBase64String(request.Data), algorithm, RSASignaturePadding.Pkcs1);
                // Flipping every bit of the first byte keeps the signature's length but makes
                // PKCS#1 verification fail.
                if (CorruptSignatures) signature[0] ^= 0xff;
                var id = Guid.NewGuid();
                // The fresh id serves as both dictionary key and Id; SignDataRequestId and
                // ReferenceId are carried over so the applicant can pair each signature with its
                // request.
                signed.Add(id, new SignedData { Id = id, SignDataRequestId = request.Id, Data = Convert.ToBase64String(signature), ReferenceId = request.ReferenceId });
            }

            // The result goes back under the session named in the event, not under a session the
            // harness tracks.
            Signer.TransactionClient.Submit(eventArgs.SessionId, signed);
        }

        /// <summary>The signer's secure element: both certificates and some metadata.</summary>
        public SecureElement SignerElement() => new SecureElement
        {
            MetaData = new Dictionary<string, string> { { "Name", "Test Signer" } },
            Certificates = new List<Certificate>
            {
                new Certificate(SignerCertificates.Authentication.RawData, new Dictionary<string, string>(), new List<CertificateWarning>(), KeyUsage.ClientAuthentication),
                new Certificate(SignerCertificates.Signing.RawData, new Dictionary<string, string>(), new List<CertificateWarning>(), KeyUsage.NonRepudiation),
            }
        };

        /// <summary>
        /// Opens a detached session: the applicant initializes, the signer fetches the nonce
        /// information and accepts (or rejects). Returns the applicant's session id.
        /// </summary>
        public async Task<(Guid SessionId, SessionOpenedEventArgs Opened, NonceInformation NonceInformation)> OpenDetachedAsync(bool accept = true, System.Collections.Specialized.StringDictionary parameters = null)
        {
            // All three subscriptions are made before OpenDetached, so no event raised during the
            // handshake is missed.
            var opened = Events.Next<SessionOpenedEventArgs>(h => Applicant.SessionManager.SessionOpened += (s, e) => h(e));
            var initialized = Events.Next<SessionInitializedEventArgs>(h => Applicant.SessionManager.SessionInitialized += (s, e) => h(e));
            var nonceInformation = Events.Next<NonceInformationRetrievedEventArgs>(h => Signer.SessionClient.NonceInformationRetrieved += (s, e) => h(e));

            var sessionId = parameters == null ? Applicant.SessionManager.OpenDetached() : Applicant.SessionManager.OpenDetached(parameters);
            // The nonce from SessionInitialized is the value the signer uses to find this session
            // at the gateway.
            var nonce = (await initialized.WaitAsync(Timeout)).Nonce;
            Signer.SessionClient.RetrieveNonceInformation(nonce.Value, "T", SignerElement());
            var information = await nonceInformation.WaitAsync(Timeout);
            // On rejection there is no SessionOpened to wait for, so Opened is returned as null.
            if (!accept)
            {
                Signer.SessionClient.Cancel(information.SessionId);
                return (sessionId, null, information.NonceInformation);
            }

            // After Accept, the applicant's SessionOpened event completes the handshake; its
            // arguments are returned together with the nonce information the signer received.
            Signer.SessionClient.Accept(information.SessionId);
            return (sessionId, await opened.WaitAsync(Timeout), information.NonceInformation);
        }

        public async ValueTask DisposeAsync()
        {
            // The null-conditional operator lets this run even if a test has already disposed the
            // applicant itself.
            Applicant?.Dispose();
            ((IDisposable)Signer)?.Dispose();
            await Gateway.DisposeAsync();
            _ocspResponder.Dispose();
        }
    }

    internal static class Events
    {
        /// <summary>The arguments of the next event raised after subscribing.</summary>
        public static Task<T> Next<T>(Action<Action<T>> subscribe)
        {
            // RunContinuationsAsynchronously stops awaiting test code from running inline on the
            // thread that raises the event.
            var source = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The handler stays subscribed after the first event, but TrySetResult ignores every
            // later call, so the task keeps only the first arguments.
            subscribe(e => source.TrySetResult(e));
            return source.Task;
        }
    }

    internal static class TestCertificates
    {
        public static X509Certificate2 Authority(string subject, RSA key)
        {
            var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Marks the certificate as a CA with no path-length limit, in a critical extension.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            // The validity starts one day in the past, so the CA is already valid to a verifier
            // whose clock differs slightly.
            return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));
        }

        public static X509Certificate2 Issue(X509Certificate2 authority, string subject, X509KeyUsageFlags usage, X509Extension extension = null)
        {
            // Every issued certificate gets its own new 2048-bit key.
            var key = RSA.Create(2048);
            var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509KeyUsageExtension(usage, true));
            if (extension != null) request.CertificateExtensions.Add(extension);
            // The serial number is the 16 bytes of a random GUID. Create returns a certificate
            // without a private key, so the key is attached through CopyWithPrivateKey and the
            // keyless copy is disposed.
            using var certificate = request.Create(authority, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddYears(1), Guid.NewGuid().ToByteArray());
            return certificate.CopyWithPrivateKey(key);
        }

        /// <summary>A CA with an authentication and a non-repudiation certificate under it.</summary>
        public sealed class SignerSet
        {
            public SignerSet(string caName)
            {
                // The CA key is not kept; both certificates are issued here, and afterwards only
                // the public CA certificate is used, as a trust anchor.
                Authority = TestCertificates.Authority(caName, RSA.Create(2048));
                Authentication = Issue(Authority, "CN=Test Signer auth", X509KeyUsageFlags.DigitalSignature);
                Signing = Issue(Authority, "CN=Test Signer sign", X509KeyUsageFlags.NonRepudiation);
            }

            public X509Certificate2 Authority { get; }
            public X509Certificate2 Authentication { get; }
            public X509Certificate2 Signing { get; }
        }
    }
}

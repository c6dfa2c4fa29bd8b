// Security in use: the web SDK against a signing gateway (its URL is the first argument) and the
// desktop SDK with a smart card, here the card stand-in from stubs/Card. Run it with
// `bash example/run.sh`, which starts the gateway stand-in for it.
using System;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Nl.Lanmero.Cid.Client.Sdk;
using Nl.Lanmero.Cid.Client.Sdk.Options;
using Security.Stubs.Card;
using Web = Nl.Lanmero.Cid.Client.Sdk.Web;
using Desktop = Nl.Lanmero.Cid.Client.Sdk.Desktop;

namespace Security.Example
{
    /// <summary>
    /// Runs the web flow first and then the desktop flow, each with its own SDK instance that is
    /// disposed when its method returns.
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // args[0] must hold the gateway URL: with no arguments this throws
            // IndexOutOfRangeException before anything runs, and any exception in the web run
            // stops the desktop run from starting.
            await RunWebAsync(args[0]);
            await RunDesktopAsync();
        }

        private static async Task RunWebAsync(string gatewayUrl)
        {
            using var key = RSA.Create(2048);
            // The certificate is valid from one day back for one year and serves as the
            // application's own certificate.
            var certificate = new CertificateRequest("CN=Example Application", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            // The same certificate is also the only member of the collection, the slot where the
            // desktop run puts the card's CA.
            var configuration = new Web.Configuration(gatewayUrl, certificate, "Example", LogLevel.Error, LogTarget.Event, "",
                new X509Certificate2Collection(certificate));
            // The self-signed certificate carries no revocation information that could be checked.
            configuration.SignatureValidationOptions.RevocationValidationType = RevocationValidationType.Disabled;
            // Initialize must run before Instance(), and the using declaration disposes the
            // instance at the end of this method.
            Web.InstanceManager.Initialize(configuration);
            using var sdk = Web.InstanceManager.Instance();
            Console.WriteLine($"web: SDK {sdk.Version} set up against {gatewayUrl}");

            // The handler is subscribed before OpenAttached, so an event raised during or right
            // after that call is still caught.
            var opened = Next<SessionOpenedEventArgs>(h => sdk.SessionManager.SessionOpened += (s, e) => h(e));
            // OpenAttached returns the session id at once, and the awaited event confirms the
            // session.
            var sessionId = sdk.SessionManager.OpenAttached(certificate);
            Console.WriteLine($"web: session {(await opened).SessionId} opened with the soft certificate");

            // The SHA-256 digest is 32 bytes, which gives a 44-character base64 string that is
            // used both for signing and later for validation.
            var hash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes("Hello, Security")));
            var signed = await SignAsync(sdk, sessionId, hash, "web");

            var validated = Next<ValidationFinishedEventArgs>(h => sdk.ValidationManager.ValidationActionFinished += (s, e) => h(e));
            // The validation request uses the same id "hash-1" and algorithm "sha-256" as the bag
            // in SignAsync, together with the returned signature and the base64 DER of the signing
            // certificate.
            sdk.ValidationManager.Validate(new ValidationRequest("hash-1", "sha-256", signed, Convert.ToBase64String(certificate.RawData), hash));
            Console.WriteLine($"web: signature validated, certificate warnings: [{string.Join(", ", (await validated).CertificateWarnings)}]");

            var diagnosed = Next<DiagnoseInformationRetrievedEventArgs>(h => sdk.DiagnoseProvider.DiagnoseInformationRetrieved += (s, e) => h(e));
            sdk.DiagnoseProvider.RequestDiagnoseInformation();
            Console.WriteLine($"web: diagnose entries: {string.Join(", ", (await diagnosed).DiagnoseInformation.Keys)}");

            await CloseAsync(sdk, sessionId, "web");
        }

        private static async Task RunDesktopAsync()
        {
            var card = new SmartCard("12345");
            var configuration = new Desktop.Configuration(LogLevel.Error, LogTarget.Event, "", new X509Certificate2Collection(card.CaCertificate));
            configuration.SignatureValidationOptions.RevocationValidationType = RevocationValidationType.Disabled;
            Desktop.InstanceManager.Initialize(configuration, card);
            using var sdk = Desktop.InstanceManager.Instance();
            Console.WriteLine($"desktop: SDK {sdk.Version} set up with the card in '{card.ReaderName}'");

            var retrieved = Next<SecureElementRetrievedEventArgs>(h => sdk.SecureElementStore.SecureElementRetrieved += (s, e) => h(e));
            sdk.SecureElementStore.Retrieve();
            foreach (var certificate in (await retrieved).SecureElement.Certificates)
            {
                Console.WriteLine($"desktop: card certificate {certificate.KeyUsage}: {certificate.ParsedFields["CN"]}");
            }

            var pin = new SecureString();
            // The PIN must equal the one the card was built with; each wrong PIN costs one of the
            // card's three tries.
            foreach (var c in "12345") pin.AppendChar(c);
            var opened = Next<SessionOpenedEventArgs>(h => sdk.SessionManager.SessionOpened += (s, e) => h(e));
            var sessionId = sdk.SessionManager.OpenAttached(pin);
            Console.WriteLine($"desktop: session {(await opened).SessionId} opened with the PIN");

            // Only the desktop run discards the returned signature, since it does no validation.
            await SignAsync(sdk, sessionId, Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes("Hello, card"))), "desktop");
            await CloseAsync(sdk, sessionId, "desktop");
        }

        private static async Task<string> SignAsync(IInstanceManager sdk, Guid sessionId, string hash, string flavour)
        {
            var bag = new SignDataRequestBag("hash-1", "sha-256");
            bag.Add(new SignDataRequest(hash, "example"));
            // Both handlers are subscribed before Sign, so either outcome can be observed
            // whichever arrives first.
            var finished = Next<TransactionFinishedEventArgs>(h => sdk.TransactionManager.TransactionActionFinished += (s, e) => h(e));
            var cancelled = Next<TransactionCancelledEventArgs>(h => sdk.TransactionManager.TransactionActionCancelled += (s, e) => h(e));
            sdk.TransactionManager.Sign(sessionId, bag);
            // If neither event comes, both tasks fault with TimeoutException; whichever task
            // WhenAny returns, reading its Result then throws AggregateException.
            if (await Task.WhenAny(finished, cancelled) == cancelled)
            {
                throw new InvalidOperationException($"{flavour}: signing cancelled: {cancelled.Result.Reason}");
            }

            // Single() throws unless the bag comes back with exactly one signed item, matching the
            // one request added above.
            var signature = finished.Result.SignedDataBag.Values.Single().Data;
            // Substring needs at least 32 characters; a 2048-bit RSA signature is 256 bytes, which
            // is 344 base64 characters.
            Console.WriteLine($"{flavour}: signed, signature {signature.Substring(0, 32)}…, warnings: [{string.Join(", ", finished.Result.CertificateWarnings)}]");
            return signature;
        }

        private static async Task CloseAsync(IInstanceManager sdk, Guid sessionId, string flavour)
        {
            var closed = Next<SessionClosedEventArgs>(h => sdk.SessionManager.SessionClosed += (s, e) => h(e));
            sdk.SessionManager.Close(sessionId);
            Console.WriteLine($"{flavour}: session closed ({(await closed).Reason})");
        }

        /// <summary>The arguments of the next event, given up on after 30 seconds.</summary>
        private static Task<T> Next<T>(Action<Action<T>> subscribe)
        {
            // Continuations run asynchronously, so awaiting code does not run inline inside the
            // SDK's event raise.
            var source = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The handler stays subscribed, and TrySetResult ignores every event after the first.
            subscribe(e => source.TrySetResult(e));
            // WaitAsync faults the returned task with TimeoutException after 30 seconds, while the
            // source task itself stays pending.
            return source.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }
    }
}

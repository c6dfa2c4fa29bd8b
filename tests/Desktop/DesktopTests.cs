/*
 * Drives the desktop SDK singleton end to end with a SmartCard from the stubs library. Each test
 * calls Start, which initializes InstanceManager with a configuration that trusts the card's CA
 * and subscribes Record to every event the tests read. A call such as OpenAttached, Sign or
 * Retrieve returns at once, and its result arrives as an event. Next waits for that event and
 * removes it from the shared _events list, which is guarded by one lock and woken with Monitor
 * pulses. Dispose disposes whatever manager Start last stored, so the next test can initialize the
 * singleton again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Nl.Lanmero.Cid.Client.Sdk;
using Nl.Lanmero.Cid.Client.Sdk.Core;
using Nl.Lanmero.Cid.Client.Sdk.Desktop;
using Nl.Lanmero.Cid.Client.Sdk.Options;
using Security.Stubs.Card;
using Xunit;

namespace Security.Tests.Desktop
{
    /// <summary>
    /// An empty marker class whose attribute carries the setting; every test class placed in the
    /// "Desktop" collection runs without parallelism against the others.
    /// </summary>
    [CollectionDefinition("Desktop", DisableParallelization = true)]
    public class DesktopCollection
    {
    }

    /// <summary>
    /// The desktop jobs through Desktop.InstanceManager, as a desktop host calls it, with the card
    /// stand-in as its middleware. The manager is a static singleton, so these tests run one at a
    /// time and dispose it after each.
    /// </summary>
    [Collection("Desktop")]
    public sealed class DesktopTests : IDisposable
    {
        /// <summary>
        /// The PIN the SmartCard is built with; the wrong-PIN cases use "00000", which differs from
        /// it.
        /// </summary>
        private const string Pin = "12345";
        /// <summary>
        /// Bounds each wait in Next, so a missing event fails the test with a TimeoutException
        /// after 20 seconds instead of hanging it.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Receives every recorded event args object, possibly from SDK threads. Next removes what
        /// it returns, so each event is consumed at most once and a later Next of the same type
        /// gets the following one.
        /// </summary>
        private readonly List<object> _events = new List<object>();
        /// <summary>
        /// Set by Start before the assertions run, so Dispose still releases the singleton when a
        /// test fails partway.
        /// </summary>
        private IInstanceManager _manager;

        /// <summary>
        /// Null when a test fails before Start has stored a manager, hence the null-conditional
        /// call.
        /// </summary>
        public void Dispose() => _manager?.Dispose();

        [Fact]
        public void SetUp_InstanceAndDispose()
        {
            var card = new SmartCard(Pin);
            var manager = Start(card);

            Assert.NotNull(manager.SessionManager);
            Assert.NotEmpty(manager.Version);
            // While an instance is alive, a second Initialize throws InvocationException rather
            // than replacing it.
            Assert.Throws<InvocationException>(() => InstanceManager.Initialize(Configure(card), card));

            // After Dispose, Instance() throws, which shows that Dispose clears the singleton.
            manager.Dispose();
            Assert.Throws<InvocationException>(() => InstanceManager.Instance());
            // The singleton can be created again after disposal; Start stores this second manager
            // in _manager, so the test class's Dispose releases it.
            Start(card);
        }

        [Fact]
        public void SetUp_FailedInitializeCanBeRetried()
        {
            var card = new SmartCard(Pin);
            // Initialize rejects this configuration, whose log target is cast from 0, with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => InstanceManager.Initialize(new Configuration(LogLevel.Error, (LogTarget)0, null), card));

            // The rejected Initialize leaves no instance behind, so Instance() still throws and
            // the following Start succeeds.
            Assert.Throws<InvocationException>(() => InstanceManager.Instance());
            Assert.NotNull(Start(card).SessionManager);
        }

        [Fact]
        public void SecureElement_CardEventsStateAndRetrieve()
        {
            // The card starts outside the reader, so its insert events come only after Start has
            // subscribed the handlers.
            var card = new SmartCard(Pin, inserted: false);
            var store = Start(card).SecureElementStore;
            Assert.False(store.IsSecureElementInserted);

            card.Insert();
            // Insertion raises both Inserted and Ready. Next picks each one by type, so the order
            // in which they were recorded does not matter.
            Next<SecureElementInsertedEventArgs>();
            Next<SecureElementReadyEventArgs>();
            Assert.True(store.IsSecureElementInserted && store.IsSecureElementReady);

            store.Retrieve();
            var certificates = Next<SecureElementRetrievedEventArgs>().SecureElement.Certificates;
            // Ordering the key usages makes the check independent of the order in which the card
            // lists its two certificates.
            Assert.Equal(new[] { KeyUsage.ClientAuthentication, KeyUsage.NonRepudiation }, certificates.Select(p => p.KeyUsage).OrderBy(p => p));
            // With revocation Disabled in Configure, each certificate carries exactly the one
            // warning RevocationNotChecked.
            Assert.All(certificates, p => Assert.Equal(new[] { CertificateWarning.RevocationNotChecked }, p.Warnings));
            Assert.All(certificates, p => Assert.Contains("Card holder", p.ParsedFields["CN"]));

            // Removal raises Removed, and the store reports nothing inserted again.
            card.Remove();
            Next<SecureElementRemovedEventArgs>();
            Assert.False(store.IsSecureElementInserted);
        }

        [Fact]
        public void CardSession_OpenWithPin_CheckPin()
        {
            var manager = Start(new SmartCard(Pin));

            // A wrong PIN cancels the open, and the reason counts the tries left, two after this
            // first failure. Matching on SessionId picks the event for this open.
            var sessionId = manager.SessionManager.OpenAttached(Secure("00000"));
            Assert.Equal(SessionOpenCancelledReason.TwoTriesRemaining, Next<SessionOpenCancelledEventArgs>(p => p.SessionId == sessionId).Reason);

            sessionId = OpenCardSession(manager).SessionId;
            // CheckPin on an open session answers with a PinCheckedEventArgs: Verified is true for
            // the card's PIN and false for "00000".
            manager.SessionManager.CheckPin(sessionId, Secure(Pin));
            Assert.True(Next<PinCheckedEventArgs>().Verified);
            manager.SessionManager.CheckPin(sessionId, Secure("00000"));
            Assert.False(Next<PinCheckedEventArgs>().Verified);
        }

        [Fact]
        public void CardSession_Sign()
        {
            var manager = Start(new SmartCard(Pin));
            var opened = OpenCardSession(manager);
            // Bag filters on NonRepudiation, so this is the certificate whose key must produce the
            // signature.
            var certificate = Certificate(opened.SecureElement, KeyUsage.NonRepudiation);
            // Under profile "hash-1", Sign receives a base64 SHA-256 digest and returns a raw RSA
            // PKCS#1 signature over it, base64 encoded.
            var hash = SHA256.HashData(new byte[] { 1, 2, 3 });

            manager.TransactionManager.Sign(opened.SessionId, Bag("hash-1", Convert.ToBase64String(hash)));
            var signature = Convert.FromBase64String(Finished().SignedDataBag.Values.Single().Data);
            Assert.True(certificate.GetRSAPublicKey().VerifyHash(hash, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            // The same signature fails against the authentication certificate, which shows the
            // signing key is the non-repudiation one.
            Assert.False(Certificate(opened.SecureElement, KeyUsage.ClientAuthentication).GetRSAPublicKey()
                .VerifyHash(hash, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

            // TransactionManager checks the signature against the same certificate before it finishes.
            manager.TransactionManager.Sign(opened.SessionId, Bag("token-2",
                "<saml:Assertion xmlns:saml=\"urn:oasis:names:tc:SAML:2.0:assertion\" ID=\"_a1\" Version=\"2.0\" IssueInstant=\"2024-01-01T00:00:00.000Z\">" +
                "<saml:Issuer>issuer</saml:Issuer><saml:Subject><saml:NameID>someone</saml:NameID></saml:Subject></saml:Assertion>"));
            // Under "token-2" the result is the XML with a signature added, so the test looks for
            // the SignatureValue element instead of verifying raw bytes.
            Assert.Contains("SignatureValue", Finished().SignedDataBag.Values.Single().Data);
        }

        [Fact]
        public void CardSession_CloseAndRemoval()
        {
            var card = new SmartCard(Pin);
            var manager = Start(card);

            var sessionId = OpenCardSession(manager).SessionId;
            manager.SessionManager.Close(sessionId);
            // A close that the application asks for is reported as ApplicationRequested.
            Assert.Equal(SessionClosedReason.ApplicationRequested, Next<SessionClosedEventArgs>(p => p.SessionId == sessionId).Reason);

            sessionId = OpenCardSession(manager).SessionId;
            // Pulling the card out with a session open closes that session with
            // SecureElementRemoved and also raises the store's Removed event.
            card.Remove();
            Assert.Equal(SessionClosedReason.SecureElementRemoved, Next<SessionClosedEventArgs>(p => p.SessionId == sessionId).Reason);
            Next<SecureElementRemovedEventArgs>();
        }

        [Fact]
        public void SoftCertificate_OpenAndSign()
        {
            var manager = Start(new SmartCard(Pin));
            using var certificate = SoftCertificate();

            // OpenAttached also accepts a certificate with its private key instead of a PIN; the
            // opened session then holds that single certificate.
            var sessionId = manager.SessionManager.OpenAttached(certificate);
            Assert.Single(Next<SessionOpenedEventArgs>(p => p.SessionId == sessionId).SecureElement.Certificates);

            var hash = SHA256.HashData(new byte[] { 4, 5, 6 });
            manager.TransactionManager.Sign(sessionId, Bag("hash-1", Convert.ToBase64String(hash)));
            var signature = Convert.FromBase64String(Finished().SignedDataBag.Values.Single().Data);
            // The signature verifies with the soft certificate's own public key.
            Assert.True(certificate.GetRSAPublicKey().VerifyHash(hash, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void Validate_Signature()
        {
            var manager = Start(new SmartCard(Pin));
            using var certificate = SoftCertificate();
            var hash = SHA256.HashData(new byte[] { 7, 8, 9 });
            // Signs locally with the soft certificate's private key, so the request carries a
            // matching signature, certificate and hash.
            var signature = certificate.GetRSAPrivateKey().SignHash(hash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            // The ValidationRequest takes an id, the hash algorithm name, then the signature, the
            // certificate and the hash, the last three base64 encoded.
            manager.ValidationManager.Validate(new ValidationRequest("hash-1", "sha-256", Convert.ToBase64String(signature),
                Convert.ToBase64String(certificate.RawData), Convert.ToBase64String(hash)));
            // Only RevocationNotChecked is required; Contains lets other warnings appear beside
            // it.
            Assert.Contains(CertificateWarning.RevocationNotChecked, Next<ValidationFinishedEventArgs>().CertificateWarnings);
        }

        [Fact]
        public void Diagnose_ReportsTheCard()
        {
            var manager = Start(new SmartCard(Pin));

            manager.DiagnoseProvider.RequestDiagnoseInformation();
            // The diagnose information maps section names to values. The "Desktop" entry is itself
            // a Dictionary<string, object>, hence the cast, and it reports the reader name and
            // whether the card is ready.
            var desktop = (Dictionary<string, object>)Next<DiagnoseInformationRetrievedEventArgs>().DiagnoseInformation["Desktop"];
            Assert.Equal("Card Stand-in Reader 0", desktop["ReaderName"]);
            Assert.Equal(true, desktop["CardReady"]);
        }

        [Fact]
        public void DataEntries_CancelledWithError()
        {
            var manager = Start(new SmartCard(Pin));

            // Random ids name no stored data. Both data requests end in a cancel event with reason
            // Error rather than in an exception.
            manager.DataManager.GetDataEntries(Guid.NewGuid());
            Assert.Equal(DataEntriesRetrieveCancelledReason.Error, Next<DataEntriesRetrieveCancelledEventArgs>().Reason);
            manager.DataManager.GetDataEntry(Guid.NewGuid(), Guid.NewGuid());
            Assert.Equal(DataEntryRetrieveCancelledReason.Error, Next<DataEntryRetrieveCancelledEventArgs>().Reason);
        }

        [Fact]
        public void Errors_WithoutEnabler_RetrieveOpenAndCheckPinAreCancelled()
        {
            // With no card, Configure trusts no CA, and the store reports nothing inserted.
            var manager = Start(null);
            Assert.False(manager.SecureElementStore.IsSecureElementInserted);

            manager.SecureElementStore.Retrieve();
            Assert.Equal(SecureElementRetrieveCancelledReason.SecureElementUnavailable, Next<SecureElementRetrieveCancelledEventArgs>().Reason);
            // Open and CheckPin still answer through events without a card: the open is cancelled
            // as SecureElementUnavailable, and the PIN check on the session that never opened
            // comes back unverified.
            var sessionId = manager.SessionManager.OpenAttached(Secure(Pin));
            Assert.Equal(SessionOpenCancelledReason.SecureElementUnavailable, Next<SessionOpenCancelledEventArgs>(p => p.SessionId == sessionId).Reason);
            manager.SessionManager.CheckPin(sessionId, Secure(Pin));
            Assert.False(Next<PinCheckedEventArgs>().Verified);
        }

        [Fact]
        public void Errors_WrongPins_LockTheCard()
        {
            var manager = Start(new SmartCard(Pin));

            // Wrong PINs count down: two tries remain after the first, one after the second, and
            // the third locks the card.
            foreach (var (pin, reason) in new[]
            {
                ("00000", SessionOpenCancelledReason.TwoTriesRemaining), ("00000", SessionOpenCancelledReason.OneTryRemaining),
                ("00000", SessionOpenCancelledReason.AuthenticationLocked)
            })
            {
                // Each attempt gets its own session id, so the match picks the cancel event of
                // that attempt.
                var sessionId = manager.SessionManager.OpenAttached(Secure(pin));
                Assert.Equal(reason, Next<SessionOpenCancelledEventArgs>(p => p.SessionId == sessionId).Reason);
            }
        }

        [Fact]
        public void Errors_Sign_UnknownProfileAndUnknownSession()
        {
            var manager = Start(new SmartCard(Pin));
            var sessionId = OpenCardSession(manager).SessionId;
            var data = Convert.ToBase64String(SHA256.HashData(new byte[] { 1 }));

            // "hash-9" is a profile the SDK does not know, so the transaction is cancelled with
            // IncorrectProfile.
            manager.TransactionManager.Sign(sessionId, Bag("hash-9", data));
            Assert.Equal(TransactionCancelledReason.IncorrectProfile, Next<TransactionCancelledEventArgs>().Reason);
            // A new Guid names no open session, giving SessionNotOpen even with a valid profile.
            manager.TransactionManager.Sign(Guid.NewGuid(), Bag("hash-1", data));
            Assert.Equal(TransactionCancelledReason.SessionNotOpen, Next<TransactionCancelledEventArgs>().Reason);
        }

        /// <summary>
        /// Initializes the desktop SDK as a host does, and records every event it raises.
        /// </summary>
        private IInstanceManager Start(SmartCard card)
        {
            // Initialize must run before Instance(), which throws until it has.
            InstanceManager.Initialize(Configure(card), card);
            // Stored in _manager at once, so Dispose cleans up even if a later step throws.
            var manager = _manager = InstanceManager.Instance();
            // Handlers are attached only after Initialize, so an event raised before this point is
            // never recorded.
            manager.SecureElementStore.SecureElementInserted += (s, e) => Record(e);
            manager.SecureElementStore.SecureElementReady += (s, e) => Record(e);
            manager.SecureElementStore.SecureElementRemoved += (s, e) => Record(e);
            manager.SecureElementStore.SecureElementRetrieved += (s, e) => Record(e);
            manager.SecureElementStore.SecureElementRetrieveCancelled += (s, e) => Record(e);
            manager.SessionManager.SessionOpened += (s, e) => Record(e);
            manager.SessionManager.SessionOpenCancelled += (s, e) => Record(e);
            manager.SessionManager.SessionClosed += (s, e) => Record(e);
            manager.SessionManager.PinCheckVerified += (s, e) => Record(e);
            manager.TransactionManager.TransactionActionFinished += (s, e) => Record(e);
            manager.TransactionManager.TransactionActionCancelled += (s, e) => Record(e);
            manager.ValidationManager.ValidationActionFinished += (s, e) => Record(e);
            manager.ValidationManager.ValidationActionCancelled += (s, e) => Record(e);
            manager.DiagnoseProvider.DiagnoseInformationRetrieved += (s, e) => Record(e);
            manager.DataManager.DataEntriesCancelled += (s, e) => Record(e);
            manager.DataManager.DataEntryCancelled += (s, e) => Record(e);
            return manager;
        }

        /// <summary>
        /// Trusts the card's CA; revocation Disabled, since Online would go to the network.
        /// </summary>
        private static Configuration Configure(SmartCard card)
        {
            // Without a card there is no CA to trust, and the trusted collection is passed as
            // null.
            var configuration = new Configuration(LogLevel.Error, LogTarget.Event, null,
                card == null ? null : new X509Certificate2Collection(card.CaCertificate));
            configuration.SignatureValidationOptions.RevocationValidationType = RevocationValidationType.Disabled;
            return configuration;
        }

        private void Record(object eventArgs)
        {
            // Handlers may run on other threads, so the add and the pulse happen under the same
            // lock that Next waits on.
            lock (_events)
            {
                _events.Add(eventArgs);
                // PulseAll wakes every waiting Next; each one searches the list again for its own
                // type and match, and goes back to waiting if nothing fits.
                Monitor.PulseAll(_events);
            }
        }

        /// <summary>
        /// Takes the first recorded event of that type (and match), waiting for it up to the timeout.
        /// </summary>
        private T Next<T>(Func<T, bool> match = null) where T : class
        {
            // The deadline is fixed once, so wakeups for unrelated events do not stretch the total
            // wait past Timeout.
            var deadline = DateTime.UtcNow + Timeout;
            lock (_events)
            {
                while (true)
                {
                    // The list is searched in recording order, so the oldest event that matches is
                    // taken first.
                    var found = _events.OfType<T>().FirstOrDefault(p => match == null || match(p));
                    if (found != null)
                    {
                        _events.Remove(found);
                        return found;
                    }

                    // Monitor.Wait releases the lock while it waits, which lets Record add events.
                    // If an event comes after 5 seconds, Wait returns true and the loop searches
                    // again; if nothing comes before the deadline, Wait returns false and the
                    // method throws.
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(_events, left))
                    {
                        throw new TimeoutException($"No {typeof(T).Name} within {Timeout}.");
                    }
                }
            }
        }

        private SessionOpenedEventArgs OpenCardSession(IInstanceManager manager)
        {
            // Opens with the correct PIN and requires both of the card's certificates in the
            // opened session.
            var sessionId = manager.SessionManager.OpenAttached(Secure(Pin));
            var opened = Next<SessionOpenedEventArgs>(p => p.SessionId == sessionId);
            Assert.Equal(2, opened.SecureElement.Certificates.Count);
            return opened;
        }

        private TransactionFinishedEventArgs Finished()
        {
            // A Sign ends in either a finished or a cancelled event. Waiting for both means a
            // cancel fails the test at once, with its reason in the message, instead of after the
            // timeout.
            var result = Next<object>(p => p is TransactionFinishedEventArgs || p is TransactionCancelledEventArgs);
            Assert.True(result is TransactionFinishedEventArgs, $"Cancelled: {(result as TransactionCancelledEventArgs)?.Reason}");
            return (TransactionFinishedEventArgs)result;
        }

        private static SignDataRequestBag Bag(string profile, string data)
        {
            var bag = new SignDataRequestBag(profile, "sha-256");
            // The NonRepudiation filter makes the card sign with its non-repudiation certificate.
            bag.RequestOptions.SignatureOptions.CertificateFilter.CertificateKeyUsageFilter = CertificateKeyUsageFilter.NonRepudiation;
            // A bag holds one request, so every result bag has a single value, which the callers
            // take with Single.
            bag.Add(new SignDataRequest(data, "ref"));
            return bag;
        }

        /// <summary>
        /// RawValue is base64 certificate data. Single throws unless exactly one certificate has
        /// the requested key usage.
        /// </summary>
        private static X509Certificate2 Certificate(SecureElement secureElement, KeyUsage keyUsage) =>
            new X509Certificate2(Convert.FromBase64String(secureElement.Certificates.Single(p => p.KeyUsage == keyUsage).RawValue));

        private static X509Certificate2 SoftCertificate()
        {
            // Creates a new 2048-bit RSA key, self-signed and valid from one day back to one day
            // ahead. The returned certificate carries the private key, which both signing paths
            // need.
            return new CertificateRequest("CN=Soft signer", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        }

        private static SecureString Secure(string pin)
        {
            // The SDK takes PINs as SecureString, so the string is copied into one character by
            // character.
            var secure = new SecureString();
            foreach (var c in pin)
            {
                secure.AppendChar(c);
            }

            return secure;
        }
    }
}

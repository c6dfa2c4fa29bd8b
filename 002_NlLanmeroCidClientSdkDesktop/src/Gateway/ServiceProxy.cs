/*
 * Serves the SDK's card requests from a smart card reached through IEnabler.
 * RetrieveSecureElement, OpenAttachedSession, CheckPin, RetrieveSession, CloseSession and
 * SubmitBag each check the shared state under the lock, work the card, and then answer through a
 * Handle… callback raised after the lock is released. Start subscribes to the middleware's card
 * events, and Stop unsubscribes and clears everything; Start after Stop does nothing, so a stopped
 * proxy stays stopped. The certificates read from the card are cached in _secureElement, filled
 * lazily by InitializeCaches, the first retrieve or the first session, and cleared on removal. A
 * session exists only from a verified PIN until CloseSession, removal or Stop, and signing is
 * allowed only inside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using Nl.Lanmero.Cid.Client.Sdk.Core;
using Nl.Lanmero.Cid.Client.Sdk.Core.Algorithms;
using Nl.Lanmero.Cid.Client.Sdk.Core.Caching;
using Nl.Lanmero.Cid.Client.Sdk.Core.Conversion;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;
using Nl.Lanmero.Cid.Client.Sdk.Core.Parsers;
using Nl.Lanmero.Cid.Client.Sdk.Core.Provider;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;
using Nl.Lanmero.Cid.Client.Sdk.Core.Validators;
using Nl.Lanmero.Cid.Client.Sdk.Options;

namespace Nl.Lanmero.Cid.Sdk.Desktop.Gateway
{
    /// <summary>
    /// Proxy that works the smart card through the card middleware (IEnabler). It holds at most one
    /// open session (_sessionId, Guid.Empty when there is none) and the card's secure element once
    /// read. InitializeCaches runs on the pool and can run before or during Start, and card events
    /// arrive on the middleware's thread, so all state sits under _lock; the events are raised
    /// outside it.
    /// </summary>
    internal sealed class ServiceProxy : ServiceProxyBase
    {
        private readonly ILogger _logger;
        private readonly bool _enableCsp;
        private readonly IEnabler _enabler;
        private readonly Dictionary<string, ITokenHashAlgorithm> _tokenHashAlgorithms;
        private readonly object _lock = new object();
        /// <summary>
        /// Id of the one open session; Guid.Empty means none, which is why every method refuses
        /// Guid.Empty as a session id.
        /// </summary>
        private Guid _sessionId;
        /// <summary>
        /// Cached certificates of the card now in the reader; null until read, and set back to null
        /// on removal, on Stop and at the start of each InitializeCaches.
        /// </summary>
        private SecureElement _secureElement;
        private bool _started;
        private bool _stopped;

        /// <summary>
        /// The parser and validator stay unused: SessionManager and SecureElementStore parse and
        /// validate what this proxy reports.
        /// </summary>
        public ServiceProxy(ILogger logger, IChainCache chainCache, bool enableCsp, ICertificateParser certificateParser, ICertificateValidator certificateValidator, IEnabler enabler, Dictionary<string, ITokenHashAlgorithm> tokenHashAlgorithms)
        {
            _logger = logger;
            _enableCsp = enableCsp;
            _enabler = enabler ?? new EnablerWrapper(false);
            _tokenHashAlgorithms = tokenHashAlgorithms;
        }

        public override bool IsSecureElementInserted
        {
            // After Stop this reports false whatever the reader holds, so callers see the same
            // state as the stopped event handling.
            get { lock (_lock) return !_stopped && _enabler.IsCardInserted; }
        }

        public override bool IsSecureElementReady
        {
            get { lock (_lock) return !_stopped && _enabler.IsCardReady; }
        }

        public override bool CanExecute
        {
            get { return true; }
        }

        /// <summary>
        /// Card I/O runs in order on the single queue.
        /// </summary>
        public override ExecutionMode ExecutionMode
        {
            get { return ExecutionMode.SingleThreaded; }
        }

        /// <summary>
        /// Runs in a task nobody awaits, so it catches and logs. It does nothing after Stop.
        /// </summary>
        public override void Start(Guid invocationId)
        {
            try
            {
                lock (_lock)
                {
                    // Start runs once: a second call, or any call after Stop, returns before
                    // subscribing, so handlers are never attached twice.
                    if (_started || _stopped)
                    {
                        return;
                    }

                    _started = true;
                    _enabler.CardInserted += Enabler_CardInserted;
                    _enabler.CardReady += Enabler_CardReady;
                    _enabler.CardRemoved += Enabler_CardRemoved;
                }

                // The state is polled after subscribing, so a card already in the reader when
                // Start runs is reported through the same handlers as the events; ready is checked
                // only for an inserted card.
                if (_enabler.IsCardInserted)
                {
                    HandleSecureElementInserted(invocationId);

                    if (_enabler.IsCardReady)
                    {
                        HandleSecureElementReady(invocationId);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError("Start : " + e);
            }
        }

        /// <summary>
        /// Runs after the logger and the invocation service are disposed, so it raises nothing.
        /// </summary>
        public override void Stop()
        {
            try
            {
                lock (_lock)
                {
                    if (_stopped)
                    {
                        return;
                    }

                    _stopped = true;
                    _enabler.CardInserted -= Enabler_CardInserted;
                    _enabler.CardReady -= Enabler_CardReady;
                    _enabler.CardRemoved -= Enabler_CardRemoved;
                    // Clearing the session here raises no SessionClosed, in line with Stop raising
                    // nothing.
                    _sessionId = Guid.Empty;
                    _secureElement = null;
                    // The private ResetSecurityState also releases the CSP binding when CSP mode
                    // is on.
                    ResetSecurityState();
                }
            }
            catch (Exception e)
            {
                _logger?.LogError("Stop : " + e);
            }
        }

        /// <summary>
        /// A throw here would retry every 15 s for good, so it catches and logs.
        /// </summary>
        public override void InitializeCaches(Guid invocationId)
        {
            try
            {
                lock (_lock)
                {
                    // The cache is cleared first, so a card that is not ready, or a read that
                    // throws, leaves null instead of another card's certificates; later calls then
                    // read lazily.
                    _secureElement = null;

                    if (!_stopped && _enabler.IsCardReady)
                    {
                        _secureElement = ReadSecureElement();
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError("InitializeCaches : " + e);
            }
        }

        /// <summary>
        /// Guid.Empty shows the card's public certificates without a PIN.
        /// </summary>
        public override void RetrieveSecureElement(Guid sessionId, Guid invocationId)
        {
            SecureElement secureElement = null;
            // Error stays the reason only when the read throws, because every refusal below sets
            // its own reason.
            var reason = SecureElementRetrieveCancelledReason.Error;

            lock (_lock)
            {
                try
                {
                    if (_stopped || !_enabler.IsCardReady)
                    {
                        reason = SecureElementRetrieveCancelledReason.SecureElementUnavailable;
                    }
                    else if (sessionId != Guid.Empty && sessionId != _sessionId)
                    {
                        reason = SecureElementRetrieveCancelledReason.SessionNotOpen;
                    }
                    else
                    {
                        // ReadCertificates needs no PIN, so the public certificates can be read
                        // and cached here without a session.
                        secureElement = _secureElement ?? (_secureElement = ReadSecureElement());
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError("RetrieveSecureElement : " + e);
                }
            }

            // A null element covers both a refusal and a throw, so each call ends in exactly one
            // callback.
            if (secureElement == null)
            {
                HandleSecureElementRetrieveCancelled(sessionId, invocationId, reason);
                return;
            }

            HandleSecureElementRetrieved(sessionId, invocationId, secureElement);
        }

        public override void OpenAttachedSession(Guid sessionId, Guid invocationId, SecureString pin)
        {
            SecureElement secureElement = null;
            var reason = SessionOpenCancelledReason.Error;

            lock (_lock)
            {
                try
                {
                    // Only one session can be open: a second open is refused with Error even when
                    // its id equals the open one, and Guid.Empty is refused because it marks "no
                    // session".
                    if (sessionId == Guid.Empty || _sessionId != Guid.Empty)
                    {
                        reason = SessionOpenCancelledReason.Error;
                    }
                    else if (_stopped || !_enabler.IsCardReady)
                    {
                        reason = SessionOpenCancelledReason.SecureElementUnavailable;
                    }
                    else if (!_enabler.VerifyPin(pin, out var triesLeft))
                    {
                        // Maps the tries the card reports: 3 or more gives TwoTriesRemaining, 1
                        // gives OneTryRemaining, and 0 (also what a blocked card answers) gives
                        // AuthenticationLocked.
                        reason = triesLeft >= 2 ? SessionOpenCancelledReason.TwoTriesRemaining
                            : triesLeft == 1 ? SessionOpenCancelledReason.OneTryRemaining
                            : SessionOpenCancelledReason.AuthenticationLocked;
                    }
                    else
                    {
                        // The session id is set before the read and the CSP acquire, so a throw in
                        // either is undone by the catch, which clears it again.
                        _sessionId = sessionId;
                        secureElement = _secureElement ?? (_secureElement = ReadSecureElement());

                        if (_enableCsp)
                        {
                            // In CSP mode the reader, channel, PIN and DER bytes of the
                            // authentication certificate are handed to CspBinding;
                            // ResetSecurityState releases it again on close or Stop.
                            CspBinding.Acquire(_enabler.ReaderName, _enabler.Channel, pin, Convert.FromBase64String(secureElement.AuthenticationCertificate.RawValue));
                        }
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError("OpenAttachedSession : " + e);
                    // Undoes the PIN verification and the session so a failed open leaves the
                    // proxy as it was, and the caller sees Error whatever step failed.
                    _enabler.ResetSecurityState();
                    _sessionId = Guid.Empty;
                    secureElement = null;
                    reason = SessionOpenCancelledReason.Error;
                }
            }

            if (secureElement == null)
            {
                HandleSessionOpenCancelled(sessionId, invocationId, reason);
                return;
            }

            // The opened event carries the same cached element that RetrieveSession later returns
            // for this id.
            HandleSessionOpened(sessionId, invocationId, secureElement);
        }

        /// <summary>
        /// Certificate sessions are opened by the proxies of the soft-certificate factory.
        /// </summary>
        public override void OpenAttachedSession(Guid sessionId, Guid invocationId, X509Certificate2 certificate)
        {
            // Card sessions need a PIN, so a certificate-based open is always refused here.
            HandleSessionOpenCancelled(sessionId, invocationId, SessionOpenCancelledReason.Unsupported);
        }

        /// <summary>
        /// The desktop SessionManager has no client certificate to sign a nonce with.
        /// </summary>
        public override void OpenDetachedSession(Guid sessionId, Guid invocationId, string ura)
        {
            HandleSessionOpenCancelled(sessionId, invocationId, SessionOpenCancelledReason.Unsupported);
        }

        public override void SubmitSignedNonce(Guid sessionId, Guid invocationId, string signature, string nonce)
        {
            // Answered as a cancelled session open, since no detached session can be started on
            // this proxy.
            HandleSessionOpenCancelled(sessionId, invocationId, SessionOpenCancelledReason.Unsupported);
        }

        /// <summary>
        /// Verifies the PIN on the card of the open session; a wrong PIN uses up a try.
        /// </summary>
        public override void CheckPin(Guid sessionId, Guid invocationId, SecureString pin)
        {
            var verified = false;

            lock (_lock)
            {
                try
                {
                    // The && chain sends the PIN to the card only when the proxy runs, the card is
                    // ready and the id is the open session's; any other case answers false without
                    // spending a try. The tries left are not reported.
                    verified = !_stopped && _enabler.IsCardReady && sessionId != Guid.Empty && sessionId == _sessionId && _enabler.VerifyPin(pin, out _);
                }
                catch (Exception e)
                {
                    _logger.LogError("CheckPin : " + e);
                }
            }

            // Raised in every case, with false after a refusal or a throw.
            HandlePinCheckVerified(sessionId, invocationId, verified);
        }

        public override void RetrieveSession(Guid sessionId, Guid invocationId)
        {
            SecureElement secureElement;

            lock (_lock)
            {
                // Answers from the cache without touching the card; after removal or Stop both
                // fields are cleared, so the session reads as unknown or closed.
                secureElement = sessionId != Guid.Empty && sessionId == _sessionId ? _secureElement : null;
            }

            if (secureElement == null)
            {
                HandleRetrieveSessionCancelled(sessionId, invocationId, SessionRetrieveCancelledReason.UnknownOrClosedSession);
                return;
            }

            HandleSessionRetrieved(sessionId, invocationId, secureElement);
        }

        /// <summary>
        /// A close for another session than the open one is ignored without any callback.
        /// </summary>
        public override void CloseSession(Guid sessionId, Guid invocationId, SessionClosedReason reason)
        {
            lock (_lock)
            {
                // Guid.Empty never matches because an open session always has a non-empty id.
                if (sessionId == Guid.Empty || sessionId != _sessionId)
                {
                    return;
                }

                _sessionId = Guid.Empty;
                // Logs the card out and releases the CSP binding before the event, so a listener
                // never sees a closed session with the PIN still verified.
                ResetSecurityState();
            }

            HandleSessionClosed(sessionId, invocationId, reason);
        }

        public override void SubmitBag(Guid sessionId, Guid invocationId, Guid transactionId, SignDataRequestBag signDataRequestBag)
        {
            // Shared signing path; this overload answers with the public transaction events.
            var signedDataBag = Sign(sessionId, transactionId, signDataRequestBag, out var reason);

            if (signedDataBag == null)
            {
                HandleTransactionCancelled(sessionId, invocationId, transactionId, reason);
                return;
            }

            HandleTransactionFinished(sessionId, invocationId, transactionId, signedDataBag);
        }

        /// <summary>
        /// A local submit comes from the DataManager, which listens only to the Internal events.
        /// </summary>
        public override void SubmitBag(Guid sessionId, Guid invocationId, Guid transactionId, SignDataRequestBag signDataRequestBag, bool local)
        {
            if (!local)
            {
                // A non-local submit is the same as the public overload.
                SubmitBag(sessionId, invocationId, transactionId, signDataRequestBag);
                return;
            }

            var signedDataBag = Sign(sessionId, transactionId, signDataRequestBag, out var reason);

            if (signedDataBag == null)
            {
                HandleInternalTransactionCancelled(sessionId, invocationId, transactionId, reason);
                return;
            }

            HandleInternalTransactionFinished(sessionId, invocationId, transactionId, signedDataBag);
        }

        public override void SubmitBag(string signerUserName, Guid invocationId, Guid transactionId, SignDataRequestBag signDataRequestBag)
        {
            // Signing by user name has no card session, so it is refused with Guid.Empty as the
            // session.
            HandleTransactionCancelled(Guid.Empty, invocationId, transactionId, TransactionCancelledReason.Unsupported);
        }

        public override void FetchDataEntries(Guid sessionId, Guid invocationId)
        {
            // This proxy keeps no data entries; the call throws instead of raising an event.
            throw new NotSupportedException("FetchDataEntries");
        }

        public override void FetchDataEntry(Guid sessionId, Guid invocationId, Guid dataEntryId)
        {
            throw new NotSupportedException("FetchDataEntry");
        }

        public override void FetchDataEntry(Guid invocationId, Guid dataEntryId)
        {
            throw new NotSupportedException("FetchDataEntry");
        }

        public override void ProvideDiagnose(Dictionary<string, object> dictionary)
        {
            lock (_lock)
            {
                // Overwrites any earlier "Desktop" entry in the shared dictionary; read under the
                // lock so the session flag matches the card state.
                dictionary["Desktop"] = new Dictionary<string, object>
                {
                    { "ReaderName", _enabler.ReaderName },
                    { "CardInserted", _enabler.IsCardInserted },
                    { "CardReady", _enabler.IsCardReady },
                    { "SessionOpen", _sessionId != Guid.Empty },
                    { "CspEnabled", _enableCsp }
                };
            }
        }

        private void Enabler_CardInserted(object sender, EventArgs e)
        {
            // Card events belong to no command, so each gets a fresh invocation id.
            HandleSecureElementInserted(Guid.NewGuid());
        }

        private void Enabler_CardReady(object sender, EventArgs e)
        {
            HandleSecureElementReady(Guid.NewGuid());
        }

        /// <summary>
        /// A removed card closes its session before Removed is raised.
        /// </summary>
        private void Enabler_CardRemoved(object sender, EventArgs e)
        {
            Guid sessionId;

            lock (_lock)
            {
                // Taking and clearing the session id under the lock means a CloseSession running
                // at the same time finds no match and raises no second SessionClosed.
                _secureElement = null;
                sessionId = _sessionId;
                _sessionId = Guid.Empty;
            }

            if (sessionId != Guid.Empty)
            {
                HandleSessionClosed(sessionId, Guid.NewGuid(), SessionClosedReason.SecureElementRemoved);
            }

            HandleSecureElementRemoved(Guid.NewGuid());
        }

        /// <summary>
        /// Signs every request of the bag on the card, or answers null with the reason. The key is
        /// the one SecureElement.SelectCertificate picks, because TransactionManager verifies
        /// against that certificate.
        /// </summary>
        private SignedDataBag Sign(Guid sessionId, Guid transactionId, SignDataRequestBag signDataRequestBag, out TransactionCancelledReason reason)
        {
            lock (_lock)
            {
                try
                {
                    // A card that is not ready or a stopped proxy is also reported as
                    // SessionNotOpen.
                    if (sessionId == Guid.Empty || sessionId != _sessionId || _stopped || !_enabler.IsCardReady)
                    {
                        reason = TransactionCancelledReason.SessionNotOpen;
                        return null;
                    }

                    // A null or empty bag is refused before any lookup, so an empty signed bag is
                    // never returned.
                    if (signDataRequestBag == null || signDataRequestBag.Content.Count < 1)
                    {
                        reason = TransactionCancelledReason.IncorrectData;
                        return null;
                    }

                    // The bag names its hash algorithm; a name not in the dictionary given at
                    // construction cancels with IncorrectRequestOptions.
                    if (!_tokenHashAlgorithms.TryGetValue(signDataRequestBag.HashAlgorithm, out var algorithm))
                    {
                        reason = TransactionCancelledReason.IncorrectRequestOptions;
                        return null;
                    }

                    // The key usage of the certificate chosen by the request's key-usage filter
                    // decides which card key signs every request of the bag.
                    var key = OutputConverter.ToExternalSecureElement(_secureElement)
                        .SelectCertificate(signDataRequestBag.RequestOptions.SignatureOptions.CertificateFilter.CertificateKeyUsageFilter).KeyUsage;
                    // The digest size comes from hashing an empty input, e.g. 32 bytes for
                    // SHA-256.
                    var size = algorithm.Hash(Array.Empty<byte>()).Length;
                    var signedDataBag = new SignedDataBag(transactionId);

                    foreach (var signDataRequest in signDataRequestBag.Content.Values)
                    {
                        // Only a raw digest of the algorithm's size or its DigestInfo is signed, so
                        // the card never signs arbitrary bytes.
                        var digest = Convert.FromBase64String(signDataRequest.Data);
                        // With size 32: 32 bytes of data are wrapped whole; 51 bytes (the 19-byte
                        // SHA-256 DigestInfo prefix plus 32) wrap their last 32 bytes and must
                        // equal the input; 20 bytes give null.
                        var digestInfo = digest.Length < size ? null : algorithm.AddDigestInfo(digest.Skip(digest.Length - size).ToArray());

                        if (digestInfo == null || (digest.Length != size && !digestInfo.SequenceEqual(digest)))
                        {
                            reason = TransactionCancelledReason.IncorrectData;
                            return null;
                        }

                        // A card error throws into the catch, so the whole bag is cancelled and no
                        // partial bag is returned.
                        var signature = _enabler.Sign(key, digestInfo);
                        // Each signature gets a new id and keeps the request's Id and ReferenceId
                        // so the caller can match it.
                        signedDataBag.Add(new SignedData(Guid.NewGuid(), signDataRequest.Id, Convert.ToBase64String(signature), signDataRequest.ReferenceId));
                    }

                    // The reason is only read when the bag is null, so its value here does not
                    // matter.
                    reason = default;
                    return signedDataBag;
                }
                catch (Exception e)
                {
                    _logger.LogError("Sign : " + e);
                    reason = TransactionCancelledReason.Error;
                    return null;
                }
            }
        }

        /// <summary>
        /// Logs the card out and, in CSP mode, releases the binding.
        /// </summary>
        private void ResetSecurityState()
        {
            _enabler.ResetSecurityState();

            if (_enableCsp)
            {
                CspBinding.Release();
            }
        }

        /// <summary>
        /// The card's certificates as a secure element; the metadata names the reader.
        /// </summary>
        private SecureElement ReadSecureElement()
        {
            // Keeps the certificates in the order the middleware returns them, each with its key
            // usage.
            var certificates = _enabler.ReadCertificates().Select(p => new Certificate(p.Value, (KeyUsage)p.Key)).ToList();

            return new SecureElement(new Dictionary<string, string> { { "ReaderName", _enabler.ReaderName } }, certificates);
        }
    }
}

/*
 * Signs data with the RSA private key of a locally held X.509 certificate, behind the SDK's
 * service proxy callbacks. Opening an attached session with a certificate that has a private key
 * stores the session id and certificate under a lock. It then builds a SecureElement holding only
 * that certificate and reports it. SubmitBag for the open session signs each request and reports
 * the collected signatures, or cancels the whole transaction on the first failure. CloseSession
 * clears the session state. PIN, detached and data-entry operations are refused, either through a
 * cancellation callback or with NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Nl.Lanmero.Cid.Client.Sdk.Core;
using Nl.Lanmero.Cid.Client.Sdk.Core.Caching;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;
using Nl.Lanmero.Cid.Client.Sdk.Core.Parsers;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;
using Nl.Lanmero.Cid.Client.Sdk.Core.Validators;

namespace Nl.Lanmero.Cid.Sdk.SoftCertificate.Gateway
{
    internal sealed class ServiceProxy : ServiceProxyBase, IDisposable
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Session id, flag and certificate are written together under _lock when a session opens
        /// or closes; only one session can be open at a time.
        /// </summary>
        private Guid _sessionId;
        bool _isInSession;
        private X509Certificate2 _certificate;
        private readonly IChainCache _chainCache;
        private ICertificateParser _certificateParser;
        private ICertificateValidator _certificateValidator;
        private readonly object _lock;
        /// <summary>
        /// Replaced each time a session opens and left as is by CloseSession, so it keeps the last
        /// certificate's element after close.
        /// </summary>
        private SecureElement _secureELement;

        public ServiceProxy(ILogger logger, IChainCache chainCache, ICertificateParser certificateParser, ICertificateValidator certificateValidator)
        {
            _lock = new object();
            _logger = logger;
            _chainCache = chainCache;
            _certificateParser = certificateParser;
            _certificateValidator = certificateValidator;
        }

        public override bool IsSecureElementInserted
        {
            get { throw new NotSupportedException("IsSecureElementInserted"); }
        }

        public override bool IsSecureElementReady
        {
            get { throw new NotSupportedException("IsSecureElementReady"); }
        }

        /// <summary>
        /// Start and Stop do nothing because there is no device or connection to manage.
        /// </summary>
        public override void Start(Guid invocationId)
        {
        }

        public override void Stop()
        {
        }

        public override void RetrieveSecureElement(Guid sessionId, Guid invocationId)
        {
            // With Guid.Empty the session check is skipped, and the current element is returned
            // whatever session is open.
            if (sessionId != Guid.Empty && !sessionId.Equals(_sessionId))
            {
                HandleSecureElementRetrieveCancelled(sessionId, invocationId, SecureElementRetrieveCancelledReason.SessionNotOpen);
                return;
            }

            HandleSecureElementRetrieved(sessionId, invocationId, _secureELement);
        }

        public override void OpenAttachedSession(Guid sessionId, Guid invocationId, X509Certificate2 certificate)
        {
            // A second open while a session is active, or an empty id, is cancelled with Error
            // before the certificate is looked at.
            if (_isInSession || sessionId.Equals(Guid.Empty))
            {
                HandleSessionOpenCancelled(sessionId, invocationId, SessionOpenCancelledReason.Error);
                return;
            }

            if (certificate == null)
            {
                _logger.LogError("Soft certificate, no certificate.");
                HandleSessionOpenCancelled(sessionId, invocationId, SessionOpenCancelledReason.SecureElementUnavailable);
                return;
            }

            if (!certificate.HasPrivateKey)
            {
                _logger.LogError("Soft certificate, no access to private key.");
                HandleSessionOpenCancelled(sessionId, invocationId, SessionOpenCancelledReason.SecureElementUnavailable);
                return;
            }

            // The certificate must be stored before InitializeSecureElement runs, because that
            // method reads _certificate.
            lock (_lock)
            {
                _isInSession = true;
                _sessionId = sessionId;
                _certificate = certificate;
            }

            InitializeSecureElement(invocationId, new Dictionary<string, string>());

            HandleSessionOpened(_sessionId, invocationId, _secureELement);
        }

        public override void OpenDetachedSession(Guid sessionId, Guid invocationId, string ura)
        {
            HandleSessionOpenCancelled(sessionId, invocationId, SessionOpenCancelledReason.Unsupported);
        }

        public override void OpenAttachedSession(Guid sessionId, Guid invocationId, SecureString pin)
        {
            HandleSessionOpenCancelled(sessionId, invocationId, SessionOpenCancelledReason.Unsupported);
        }

        public override void CheckPin(Guid sessionId, Guid invocationId, SecureString pin)
        {
            // PIN checks are answered at once with false; no PIN is read.
            HandlePinCheckVerified(sessionId, invocationId, false);
        }

        public override void SubmitSignedNonce(Guid sessionId, Guid invocationId, string signature, string nonce)
        {
            throw new NotSupportedException("SubmitSignedNonce");
        }

        public override void FetchDataEntries(Guid sessionId, Guid invocationId)
        {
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
        }

        public override void RetrieveSession(Guid sessionId, Guid invocationId)
        {
            HandleRetrieveSessionCancelled(sessionId, invocationId, SessionRetrieveCancelledReason.UnknownOrClosedSession);
        }

        public override void CloseSession(Guid sessionId, Guid invocationId, SessionClosedReason reason)
        {
            // Closing with no open session or with a different id is ignored silently, with no
            // callback.
            if (!_isInSession)
            {
                return;
            }

            if (_sessionId != sessionId)
            {
                return;
            }

            lock (_lock)
            {
                _sessionId = Guid.Empty;
                _isInSession = false;
                _certificate = null;
            }

            HandleSessionClosed(sessionId, invocationId, reason);
        }

        public override void SubmitBag(string userName, Guid invocationId, Guid transactionId, Client.Sdk.Core.Types.SignDataRequestBag signDataRequestBag)
        {
            // Bags submitted by user name are refused as Unsupported, reported with an empty
            // session id.
            HandleTransactionCancelled(Guid.Empty, invocationId, transactionId, TransactionCancelledReason.Unsupported);
        }

        /// <summary>
        /// A local submit comes from the DataManager, which listens only to the Internal events.
        /// </summary>
        public override void SubmitBag(Guid sessionId, Guid invocationId, Guid transactionId, SignDataRequestBag signDataRequestBag, bool local)
        {
            // Reported through the internal cancellation event rather than the public one.
            HandleInternalTransactionCancelled(sessionId, invocationId, transactionId, TransactionCancelledReason.Unsupported);
        }

        public override bool CanExecute
        {
            get { return true; }
        }

        public override ExecutionMode ExecutionMode
        {
            // SingleThreaded execution mode, and CanExecute is always true since nothing external
            // has to be ready.
            get { return ExecutionMode.SingleThreaded; }
        }

        public override void SubmitBag(Guid sessionId, Guid invocationId, Guid transactionId, SignDataRequestBag signDataRequestBag)
        {
            // Both a closed session and a mismatched id are cancelled as SessionNotOpen.
            if (!_isInSession)
            {
                HandleTransactionCancelled(sessionId, invocationId, transactionId, TransactionCancelledReason.SessionNotOpen);
                return;
            }

            if (!sessionId.Equals(_sessionId))
            {
                HandleTransactionCancelled(sessionId, invocationId, transactionId, TransactionCancelledReason.SessionNotOpen);
                return;
            }

            // Throws ArgumentException for a null bag or one with no requests; this happens
            // outside the try, so it reaches the caller instead of becoming a cancellation.
            var signedDataBag = ConstructSignedDataBag(signDataRequestBag, transactionId);

            foreach (Client.Sdk.Core.Types.SignDataRequest signDataRequest in signDataRequestBag.Content.Values)
            {
                try
                {
                    // The decoded bytes are signed as an already computed hash, not hashed again
                    // here.
                    var raw = Convert.FromBase64String(ReadData(signDataRequest));
                    // Only the exact string "sha-1" selects SHA1; any other value, for example
                    // "SHA-1" or "sha-256", selects SHA256.
                    var hashAlgorithm = signDataRequestBag.HashAlgorithm == "sha-1" ? HashAlgorithmName.SHA1 : HashAlgorithmName.SHA256;
                    // GetRSAPrivateKey returns null for a non-RSA key, so the call throws and
                    // lands in the catch below.
                    var signature = _certificate.GetRSAPrivateKey().SignHash(raw, hashAlgorithm, RSASignaturePadding.Pkcs1);

                    // Each signature gets a fresh id and carries the request's Id and ReferenceId
                    // so the caller can match it to its request.
                    var signedData = new SignedData(Guid.NewGuid(), signDataRequest.Id, Convert.ToBase64String(signature), signDataRequest.ReferenceId);

                    signedDataBag.Add(signedData);
                }
                catch (Exception e)
                {
                    // Any failure in one request, including bad base64 or an empty Data field,
                    // cancels the whole transaction with Error, and signatures already made are
                    // dropped.
                    _logger.LogError("PerformCryptoOperation : " + e);

                    HandleTransactionCancelled(sessionId, invocationId, transactionId, TransactionCancelledReason.Error);
                    return;
                }
            }

            HandleTransactionFinished(sessionId, invocationId, transactionId, signedDataBag);
        }

        /// <summary>
        /// Throws ArgumentException for a null request or null or empty Data; the caller's catch
        /// turns this into an Error cancellation.
        /// </summary>
        private string ReadData(Client.Sdk.Core.Types.SignDataRequest signDataRequest)
        {
            if (signDataRequest == null)
            {
                throw new ArgumentException("signDataRequest");
            }

            if (string.IsNullOrEmpty(signDataRequest.Data))
            {
                throw new ArgumentException("signDataRequest");
            }

            return signDataRequest.Data;
        }

        /// <summary>
        /// Validates the bag and creates an empty result bag tied to the transaction; the
        /// signatures are added later by SubmitBag.
        /// </summary>
        private SignedDataBag ConstructSignedDataBag(Client.Sdk.Core.Types.SignDataRequestBag signDataRequestBag, Guid transactionId)
        {
            if (signDataRequestBag == null)
            {
                throw new ArgumentException("signDataRequestBag");
            }

            if (signDataRequestBag.Content.Count < 1)
            {
                throw new ArgumentException("signDataRequestBag");
            }

            return new SignedDataBag(transactionId);
        }

        public override void InitializeCaches(Guid invocationId)
        {
            // Double-checked: the unlocked test skips the lock once an element exists, and the
            // test inside the lock stops two threads from both building one.
            if (_secureELement == null)
            {
                lock (_lock)
                {
                    try
                    {
                        if (_secureELement == null)
                        {
                            var metaData = new Dictionary<string, string>();

                            InitializeSecureElement(invocationId, metaData);
                        }
                    }
                    catch
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the secure element from the current session certificate; _certificate must
        /// already be set.
        /// </summary>
        public void InitializeSecureElement(Guid invocationId, Dictionary<string, string> metaData)
        {
            var chain = new List<Client.Sdk.Core.Types.Certificate>();
            var cert = _certificate.RawData;
            // The chain holds only the certificate itself, marked for non-repudiation, with no
            // intermediates or root.
            chain.Add(new Client.Sdk.Core.Types.Certificate(Convert.ToBase64String(cert), KeyUsage.NonRepudiation));

            // On first sight of this certificate an empty intermediate list is registered, so the
            // chain cache holds an entry for it without any intermediates.
            if (!_chainCache.ContainsChainFor(cert))
            {
                var intermediates = new List<byte[]>();
                _chainCache.RegisterChainFor(cert, intermediates);
            }

            var secureELement = new Client.Sdk.Core.Types.SecureElement(metaData, chain);

            _secureELement = secureELement;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        public void Dispose(bool disposing)
        {
        }
    }
}

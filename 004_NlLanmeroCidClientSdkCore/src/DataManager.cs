/*
 * Turns data-entry events from a service proxy into public events about data entries, and also
 * serves the caller's requests to fetch one entry or all entries. Each proxy callback and each
 * public request is wrapped in a command with a private handler and passed to the invocation
 * service, together with this object. Plain-text entries are passed on as they are. Encrypted
 * entries are decrypted, and their attributes are put in the data entry store under a new id. The
 * entry's token is assembled into a scan token, which is submitted for signing. The stored sign
 * request is kept in the sign request bag store. When the proxy reports that the transaction has
 * finished, the signature is validated and assembled, and the stored attributes are released in
 * DataEntryRetrieved. Every failure branch ends in a cancellation command that raises
 * DataEntryCancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Xml;
using Nl.Lanmero.Cid.Client.Sdk.Core.Assemblers;
using Nl.Lanmero.Cid.Client.Sdk.Core.Commands;
using Nl.Lanmero.Cid.Client.Sdk.Core.Conversion;
using Nl.Lanmero.Cid.Client.Sdk.Core.Lib;
using Nl.Lanmero.Cid.Client.Sdk.Core.Logging;
using Nl.Lanmero.Cid.Client.Sdk.Core.Store;
using Nl.Lanmero.Cid.Client.Sdk.Core.Templates;
using Nl.Lanmero.Cid.Client.Sdk.Core.Types;
using Nl.Lanmero.Cid.Client.Sdk.Core.Validators;
using Nl.Lanmero.Cid.Client.Sdk.Options;

namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
    /// <summary>
    /// Its lifetime is tied to the proxy passed to the constructor, because that proxy's events
    /// hold delegates to this instance's private handlers.
    /// </summary>
    internal sealed class DataManager : IDataManager, IExecutionInfo
    {
        /// <summary>
        /// This profile key does two jobs: it selects the assembler, and it is the profile of both
        /// sign request bags built in the scan-token flow.
        /// </summary>
        private const string TOKEN_PROFILE_3 = "token-3";
        private const string SHA256_ALGORITHM = "sha-256";
        private const string FORMAT = "pkcs1";
        /// <summary>
        /// The value is in milliseconds and is added to DateTime.UtcNow, so 600000 ms puts the sign
        /// request's expiration 10 minutes after the bag is built.
        /// </summary>
        private const int EXPIRATION_DATE = 600000;

        private readonly ITransactionManager _transactionManager;
        private readonly IServiceProxy _serviceProxy;
        private readonly InvocationService _invocationService;
        private readonly ISessionStore _sessionStore;
        /// <summary>
        /// The map is keyed by profile name, and only TOKEN_PROFILE_3 is ever looked up. In the
        /// retrieve handler, a missing key or a null value cancels with IncorrectProfile.
        /// </summary>
        private readonly Dictionary<string, IAssembler> _assemblers;
        private readonly X509Certificate2 _certificate;
        /// <summary>
        /// DecryptPayload uses this key. It stays null when the constructor receives a null proxy,
        /// because the certificate is then never read.
        /// </summary>
        private readonly RSA _privateKey;
        /// <summary>
        /// The scan-token bag is stored here under the generated dataEntryId and removed by
        /// transaction id in the finish path. The two only line up if the transaction id the proxy
        /// reports is the dataEntryId that was handed to SubmitBag.
        /// </summary>
        private readonly ISignRequestBagStore _signRequestBagStore;
        /// <summary>
        /// Entries are keyed by the dataEntryId generated in the retrieve handler. Each entry holds
        /// the original entry and its decrypted attributes until the signed result arrives or a
        /// cancel removes it.
        /// </summary>
        private readonly IDataEntryStore _dataEntryStore;
        private readonly IServiceProxyFactory _serviceProxyFactory;
        private readonly Dictionary<Guid, Dictionary<string, string>> _attributeStore;
        private readonly ILogger _logger;

        /// <summary>
        /// The format gives millisecond precision and a literal Z. Every value formatted with it
        /// comes from DateTime.UtcNow, so the Z is accurate.
        /// </summary>
        private string _datetimeFormat = "yyyy-MM-ddTHH:mm:ss.fffZ";
        /// <summary>
        /// Only Dispose sets this flag. It is checked by four handlers: the retrieved-entry
        /// callback, the transaction-cancelled handler and both fetch handlers. The other handlers
        /// keep running after disposal.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// This bag becomes the display property bag of every scan-token sign request that is
        /// submitted.
        /// </summary>
        public readonly Dictionary<string, string> SCAN_TOKEN_PROPERTY_BAG = new Dictionary<string, string>
        {
            {"title", "Ondertekenverzoek Scan-token."},
            {"issuedby", "ZORG-ID"},
            {"requestedby", "ZORG-ID"}
        };

        /// <summary>
        /// Validators are keyed by the hash-algorithm string of the stored sign request bag. In
        /// this flow that string is always SHA256_ALGORITHM. A missing validator cancels with
        /// IncorrectData.
        /// </summary>
        public Dictionary<string, ISignatureValidator> _signatureValidators;

        #region Events

        public event TransactionCancelledEventHandler TransactionActionCancelled;
        public event TransactionFinishedEventHandler TransactionActionFinished;
        /// <summary>
        /// The data-entry events are raised from command handlers run by the invocation service,
        /// not from the proxy callbacks. The one exception is DataEntryReceived for plain-text
        /// entries, which the fetched callback raises directly.
        /// </summary>
        public event DataEntriesRetrivedEventHandler DataEntriesRetrieved;
        public event DataEntryRetrievedEventHandler DataEntryRetrieved;
        public event DataEntriesCancelledEventHandler DataEntriesCancelled;
        public event DataEntryCancelledEventHandler DataEntryCancelled;
        public event DataEntrySubmittedEventHandler DataEntrySubmitted;
        public event DataEntryReceivedEventHandler DataEntryReceived;

        #endregion

        #region Constructor

        /// <summary>
        /// Every argument except the proxy-related ones is stored unconditionally. The certificate,
        /// sign request store and proxy factory are read only when serviceProxy is non-null.
        /// </summary>
        public DataManager(
            IServiceProxy serviceProxy,
            InvocationService invocationService,
            ISessionStore sessionStore,
            Dictionary<string, IAssembler> assemblers,
            X509Certificate2 certificate,
            ISignRequestBagStore signRequestBagStore,
            IServiceProxyFactory serviceProxyFactory,
            ILogger logger,
            IDataEntryStore dataEntryStore,
            Dictionary<string, ISignatureValidator> signatureValidators
        )
        {
            _invocationService = invocationService;
            _sessionStore = sessionStore;
            _assemblers = assemblers;
            _attributeStore = new Dictionary<Guid, Dictionary<string, string>>();
            _logger = logger;
            _dataEntryStore = dataEntryStore;
            _signatureValidators = signatureValidators;

            // With a null proxy no events are wired and the proxy fields stay unset; the fetch
            // handlers then report Error.
            if (serviceProxy == null)
            {
                return;
            }

            _serviceProxy = serviceProxy;

            _certificate = certificate;
            // GetRSAPrivateKey returns null when the certificate has no RSA private key.
            // Decryption then has no key to work with.
            _privateKey = certificate.GetRSAPrivateKey();
            _signRequestBagStore = signRequestBagStore;
            _serviceProxyFactory = serviceProxyFactory;

            // Subscribing last means no handler can run before the fields it reads have been
            // assigned.
            InitializeEvents(serviceProxy);
        }

        #endregion

        /// <summary>
        /// Each call adds another delegate to every event. Calling it twice for the same proxy
        /// would run each handler twice per event.
        /// </summary>
        internal void InitializeEvents(IServiceProxy serviceProxy)
        {
            serviceProxy.InternalTransactionCancelled += _serviceProxy_InternalTransactionCancelled;

            serviceProxy.InternalTransactionFinished += _serviceProxy_InternalransactionFinished;

            serviceProxy.DataEntriesRetrieved += _serviceProxy_DataEntriesRetrieved;
            serviceProxy.DataEntryRetrieved += _serviceProxy_DataEntryRetrieved;
            serviceProxy.DataEntryCancelled += _serviceProxy_DataEntryRetrieveCancelled;
            serviceProxy.DataEntriesCancelled += _serviceProxy_DataEntriesRetrieveCancelled;

            serviceProxy.DataEntrySubmitted += _serviceProxy_DataEntrySubmitted;
            serviceProxy.DataEntryFetched += _serviceProxy_DataEntryFetched;
        }

        /// <summary>
        /// Every proxy callback follows the same pattern: copy the event data into a command that
        /// carries its handler, and let the invocation service run that handler with this object as
        /// execution info.
        /// </summary>
        private void _serviceProxy_DataEntriesRetrieved(object sender, Types.DataEntriesRetrievedEventArgs eventArgs)
        {
            var command = new DataEntriesRetrievedCommand(eventArgs.SessionId, eventArgs.InvocationId,
                eventArgs.DataEntries, DataEntriesRetrievedCommandHandler);
            _invocationService.Execute(command, this);
        }

        private void DataEntriesRetrievedCommandHandler(DataEntriesRetrievedCommand command)
        {
            var args = new DataEntriesRetrievedEventArgs(command.SessionId, command.InvocationId, command.DataEntries);
            DataEntriesRetrieved?.Invoke(this, args);
        }

        private void _serviceProxy_DataEntrySubmitted(object sender, DataEntrySubmittedEventArgs eventArgs)
        {
            var command = new DataEntrySubmittedCommand(eventArgs.Id, DataEntrySubmittedCommandHandler);
            _invocationService.Execute(command, this);
        }

        /// <summary>
        /// The submitted event only carries an id. The entry itself is requested here, and the
        /// answer comes back through DataEntryFetched.
        /// </summary>
        private void DataEntrySubmittedCommandHandler(DataEntrySubmittedCommand command)
        {
            _serviceProxy.FetchDataEntry(command.InvocationId, command.Id);
        }

        private void _serviceProxy_DataEntryFetched(object sender, DataEntryFetchedEventArgs eventArgs)
        {
            // Entry types other than the two handled here fall through the switch with no event
            // and no cancellation.
            switch (eventArgs.Entry.Type)
            {
                case DataEntryType.WidData:
                    var prepareCommand = new DataEntryFetchedCommand(eventArgs.Entry.SessionId, eventArgs.InvocationId,
                        eventArgs.Entry, DataEntryFetchedCommandHandler);
                    _invocationService.Execute(prepareCommand, this);
                    break;
                case DataEntryType.PlainTextData:
                    // Plain-text payloads are not decrypted. The whole payload is delivered as one
                    // attribute named "Payload", and no command is queued.
                    var attributes = new Dictionary<string, string>();
                    attributes.Add("Payload", eventArgs.Entry.Payload);
                    DataEntryReceived?.Invoke(this,
                        new DataEntryReceivedEventArgs(eventArgs.InvocationId, eventArgs.Entry, attributes));
                    break;
            }
        }

        /// <summary>
        /// Here the WID payload is decrypted and parsed without a try block, so a malformed payload
        /// throws out of this handler instead of being reported as IncorrectData.
        /// </summary>
        private void DataEntryFetchedCommandHandler(DataEntryFetchedCommand command)
        {
            var payload = DecryptPayload(command.Entry.Payload);
            // An empty decryption result means there is nothing to parse. The entry is cancelled
            // with IncorrectData through the single-entry cancel handler.
            if (string.IsNullOrEmpty(payload))
            {
                var cancelCommand = new DataEntryRetrieveCancelledCommand(command.SessionId, command.Entry.Id,
                    DataEntryRetrieveCancelledReason.IncorrectData, DataEntryRetrieveCancelledCommandHandler);
                _invocationService.Execute(cancelCommand, this);
                return;
            }

            var attributes = GetAttributes(payload);
            DataEntryReceived?.Invoke(this, new DataEntryReceivedEventArgs(command.InvocationId, command.Entry, attributes));
        }

        private void _serviceProxy_DataEntriesRetrieveCancelled(object sender,
            DataEntriesRetrieveCancelledEventArgs eventArgs)
        {
            var command = new DataEntriesRetrieveCancelledCommand(eventArgs.SessionId, eventArgs.Reason,
                DataEntriesRetrieveCancelledCommandHandler);
            _invocationService.Execute(command, this);
        }

        private void DataEntriesRetrieveCancelledCommandHandler(DataEntriesRetrieveCancelledCommand command)
        {
            DataEntriesRetrieveCancelledReason reason = command.Reason;
            DataEntriesCancelled?.Invoke(this, new DataEntriesRetrieveCancelledEventArgs(command.SessionId, reason));
        }

        /// <summary>
        /// Retrieved entries take the scan-token path. The entry is re-signed through the session's
        /// secure element before its attributes are released.
        /// </summary>
        private void _serviceProxy_DataEntryRetrieved(object sender, Types.DataEntryRetrievedEventArgs eventArgs)
        {
            if (_disposed)
            {
                return;
            }

            var command = new DataEntryFetchedCommand(eventArgs.SessionId, eventArgs.InvocationId, eventArgs.Entry,
                PrepareScanTokenRelatedRetrievedDataEntryCommandHandler);
            _invocationService.Execute(command, this);
        }

        /// <summary>
        /// Steps run in order: decrypt and parse, store the attributes, read the token, assemble it
        /// with the entry's signature, build the scan token XML, prepare a new sign request, store
        /// it, and submit it. The first failure cancels the entry with a reason and stops.
        /// </summary>
        private void PrepareScanTokenRelatedRetrievedDataEntryCommandHandler(DataEntryFetchedCommand command)
        {
            // A payload that cannot be decrypted or has no attributes is incorrect data.
            string payload;
            Dictionary<string, string> attributes = null;
            try
            {
                payload = DecryptPayload(command.Entry.Payload);
                if (!string.IsNullOrEmpty(payload))
                    attributes = GetAttributes(payload);
            }
            catch (Exception)
            {
                payload = null;
            }
            // An empty payload here covers a decryption or parse exception, an empty decryption
            // result and an empty Base64 input.
            if (string.IsNullOrEmpty(payload))
            {
                var cancelCommand = new DataEntryRetrieveCancelledCommand(command.SessionId, command.Entry.Id,
                    DataEntryRetrieveCancelledReason.IncorrectData, DataEntryRetrieveCancelledCommandHandler);
                _invocationService.Execute(cancelCommand, this);
                return;
            }

            // This one id is the key in the data entry store, the transaction id of the signed
            // bag, the id in the sign request store entry and the id given to SubmitBag.
            var dataEntryId = Guid.NewGuid();
            // The decrypted attributes are stored under dataEntryId before any later step can
            // cancel, and are read back in the finish handler once the card signature arrives; the
            // cancel paths below remove the entry again, since no transaction will.
            _dataEntryStore.Store(dataEntryId, new DataEntryStoreEntry(command.Entry, attributes));

            // GetToken returns null when the JSON has no "token" property, and that is treated the
            // same as an empty token.
            var token = GetToken(payload);
            if (string.IsNullOrEmpty(token))
            {
                var cancelCommand = new DataEntryRetrieveCancelledCommand(command.SessionId, command.Entry.Id,
                    DataEntryRetrieveCancelledReason.IncorrectData, DataEntryRetrieveCancelledCommandHandler);
                _dataEntryStore.Remove(dataEntryId);
                _invocationService.Execute(cancelCommand, this);
                return;
            }

            // The first bag carries no data and uses Guid.Empty as its reference id. The token
            // rides along as the semi-finished token in the assembler state. The bag holds one
            // request, so Content.Values.First() is that request.
            var bag = CreateSignDataRequestBag("", Guid.Empty.ToString(), TOKEN_PROFILE_3, SHA256_ALGORITHM, token);
            // The signed bag pairs the entry's own Signature with the request id above. This gives
            // the assembler a signature to combine with the semi-finished token.
            var signedBag = CreateSignedDataBag(dataEntryId, bag.Content.Values.First().Id, command.Entry.Signature);

            // The session must still be in the store, because its secure element supplies the
            // certificate and its proxy receives the submission.
            var entry = _sessionStore.Fetch(command.SessionId);
            if (entry == null)
            {
                var cancelCommand = new DataEntryRetrieveCancelledCommand(command.SessionId, command.Entry.Id,
                    DataEntryRetrieveCancelledReason.SessionNotOpen, DataEntryRetrieveCancelledCommandHandler);
                _dataEntryStore.Remove(dataEntryId);
                _invocationService.Execute(cancelCommand, this);
                return;
            }

            // The non-repudiation certificate's RawValue is Base64 text, and the assembler
            // receives the decoded bytes. The same certificate is used for both Assemble and
            // Prepare.
            var certificate = Convert.FromBase64String(entry.SecureElement
                .SelectCertificate(CertificateKeyUsageFilter.NonRepudiation)
                .RawValue);
            if (!_assemblers.TryGetValue(TOKEN_PROFILE_3, out var assembler) || assembler == null)
            {
                var cancelCommand = new DataEntryRetrieveCancelledCommand(command.SessionId, command.Entry.Id,
                    DataEntryRetrieveCancelledReason.IncorrectProfile, DataEntryRetrieveCancelledCommandHandler);
                _dataEntryStore.Remove(dataEntryId);
                _invocationService.Execute(cancelCommand, this);
                _logger.LogError("DataManger.DataEntryRetrievedCommandHandler token-3 assembler Not Found");

                return;
            }

            try
            {
                // After this call, the first signed data's Data is read as the assembled token.
                // Assemble is therefore relied on to leave its result in signedBag.
                assembler.Assemble(signedBag, bag, certificate);
            }
            catch (Exception e)
            {
                var cancelCommand = new DataEntryRetrieveCancelledCommand(command.SessionId, command.Entry.Id,
                    DataEntryRetrieveCancelledReason.Error, DataEntryRetrieveCancelledCommandHandler);
                _dataEntryStore.Remove(dataEntryId);
                _invocationService.Execute(cancelCommand, this);
                _logger.LogError($"Unexpected exception while assembling, command {command.InvocationId} | {e}");
                return;
            }

            string tokenContent;
            try
            {
                // CreateScanToken parses this value as XML, so the text Assemble leaves here must
                // be a well-formed XML document.
                var base64ConcatedToken = signedBag.Values.First().Data;
                tokenContent = CreateScanToken(base64ConcatedToken);
            }
            catch (Exception e)
            {
                var cancelCommand = new DataEntryRetrieveCancelledCommand(command.SessionId, command.Entry.Id,
                    DataEntryRetrieveCancelledReason.Error, DataEntryRetrieveCancelledCommandHandler);
                _dataEntryStore.Remove(dataEntryId);
                _invocationService.Execute(cancelCommand, this);
                _logger.LogError($"Unexpected exception while creating scan token, command: {command.InvocationId} | {e}");
                return;
            }

            // The second bag signs the scan token XML itself. It gets a fresh reference id and no
            // assembler state, because its semi-finished token argument is null.
            bag = CreateSignDataRequestBag(tokenContent, Guid.NewGuid().ToString(), TOKEN_PROFILE_3, SHA256_ALGORITHM,
                null);
            // With EXPIRATION_DATE at 600000 ms, a bag built now expires ten minutes later in UTC.
            bag.RequestOptions.ExpirationDate = DateTime.UtcNow.AddMilliseconds(EXPIRATION_DATE);
            bag.RequestOptions.SignatureOptions.Format = FORMAT;
            bag.RequestOptions.RequestDisplayOptions.PropertyBag = SCAN_TOKEN_PROPERTY_BAG;
            // This writes into the existing SignatureOptions property bag, so that bag must
            // already be initialised by the SignDataRequestBag type.
            bag.RequestOptions.SignatureOptions.PropertyBag["qualified"] = "true";

            try
            {
                assembler.Prepare(bag, certificate);
            }
            catch (Exception e)
            {
                var cancelCommand = new DataEntryRetrieveCancelledCommand(command.SessionId, command.Entry.Id,
                    DataEntryRetrieveCancelledReason.Error, DataEntryRetrieveCancelledCommandHandler);
                _invocationService.Execute(cancelCommand, this);
                _logger.LogError($"Unexpected exception while creating scan token, command: {command.InvocationId} | {e}");
                return;
            }

            // The entry is stored as WaitingForSigning before submission, so a finish event that
            // arrives quickly can still find it by id.
            var storeEntry =
                new SignRequestBagStoreEntry(command.SessionId, dataEntryId, bag,
                    SignRequestBagStoreEntryStatus.WaitingForSigning);
            _signRequestBagStore.Store(storeEntry);

            // The bag goes out through the session entry's own proxy, not through _serviceProxy.
            // Its finish or cancel event must therefore reach this instance through the events
            // wired in InitializeEvents.
            entry.ServiceProxy.SubmitBag(command.SessionId, command.InvocationId, dataEntryId, bag, true);
        }

        /// <summary>
        /// Extra "::" parts beyond the third are ignored. Empty parts are dropped by
        /// RemoveEmptyEntries before indexing, so "a::::b::c" still yields a, b, c.
        /// </summary>
        private string DecryptPayload(string encryptedPayload)
        {
            // The payload is Base64 of UTF-8 text holding three "::"-separated parts in the order
            // data, wrapped AES key, IV; fewer than three parts throws IndexOutOfRangeException,
            // which the caller takes as incorrect data, as it does an empty result.
            var tempPayload = Encoding.UTF8.GetString(Convert.FromBase64String(encryptedPayload))
                .Split(new string[]
                {
                    "::"
                }, StringSplitOptions.RemoveEmptyEntries);

            var encData = tempPayload[0];
            var encAesKey = tempPayload[1];
            var iv = tempPayload[2];

            var encryptInfo = new CryptoAesRsa.EncryptionInfo
            {
                encryptedAesKey = Convert.FromBase64String(encAesKey),
                encryptedData = Convert.FromBase64String(encData),
                iv = Convert.FromBase64String(iv)
            };

            // The three Base64-decoded parts and the certificate's private key are passed to
            // CryptoAesRsa.Decrypt, which returns the plain bytes.
            var originalByteArr = CryptoAesRsa.Decrypt(_privateKey, encryptInfo);
            string decryptedPayload;
            // At most one trailing zero byte is removed before UTF-8 decoding. A result ending in
            // two zero bytes keeps one of them. An empty result makes the index -1 and throws.
            if (originalByteArr[originalByteArr.Length - 1] == 0)
            {
                decryptedPayload = Encoding.UTF8.GetString(originalByteArr, 0, originalByteArr.Length - 1);
            }
            else
            {
                decryptedPayload = Encoding.UTF8.GetString(originalByteArr, 0, originalByteArr.Length);
            }

            return decryptedPayload;
        }

        /// <summary>
        /// The root must be an object with an "attributes" object whose values are all strings. For
        /// {"attributes":{"a":"1"}} the result is a→1. A missing property throws
        /// KeyNotFoundException, and a non-string value throws JsonException.
        /// </summary>
        private Dictionary<string, string> GetAttributes(string payload)
        {
            using var document = JsonDocument.Parse(payload);
            var element = document.RootElement;
            var element2 = element.GetProperty("attributes");
            return JsonSerializer.Deserialize<Dictionary<string, string>>(element2);
        }

        /// <summary>
        /// Only the top-level "token" property is read. A missing property yields null, and a
        /// present property is returned through GetString.
        /// </summary>
        private string GetToken(string payload)
        {
            using var document = JsonDocument.Parse(payload);
            var element = document.RootElement;
            return element.TryGetProperty("token", out var element2) ? element2.GetString() : null;
        }

        /// <summary>
        /// Every call creates one request with a new Guid and wraps it in a fresh bag. The
        /// assembler state is attached only when a non-empty semi-finished token is given.
        /// </summary>
        private Types.SignDataRequestBag CreateSignDataRequestBag(string data, string referenceId, string profile,
            string hashAlgorithm, string semiFinishedSignedToken)
        {
            var signDataRequest = new Types.SignDataRequest(Guid.NewGuid(), data, referenceId);

            if (!string.IsNullOrEmpty(semiFinishedSignedToken))
            {
                var assemblerState = new Token3AssemblerState();
                assemblerState.SemiFinishedSignedToken = semiFinishedSignedToken;
                signDataRequest.AssemblerState = assemblerState;
            }

            var bag = new Types.SignDataRequestBag(profile, hashAlgorithm);
            bag.Add(signDataRequest);
            return bag;
        }

        /// <summary>
        /// The bag is keyed by the transaction id and holds a single SignedData that points back to
        /// the request it answers.
        /// </summary>
        private Types.SignedDataBag CreateSignedDataBag(Guid transactionId, Guid signDataRequestId, string data)
        {
            var commit = new Types.SignedData();
            commit.Data = data;
            commit.SignDataRequestId = signDataRequestId;

            var bag = new Types.SignedDataBag(transactionId);
            bag.Add(commit);

            return bag;
        }

        /// <summary>
        /// Template placeholders are replaced one by one in a fixed chain: ID, times, token type,
        /// then values read from widToken's SAML assertion. DateTime.UtcNow is read separately for
        /// each time, so the values can differ by a few milliseconds. Any missing node throws, and
        /// the retrieve handler catches that as Error.
        /// </summary>
        public string CreateScanToken(string widToken)
        {
            XmlNamespaceManager nsmgr;
            var token = Token3Template.Value.Replace("{ID}", Guid.NewGuid().ToString());

            var IssueInstant = "{IssueInstant}";
            var _issueInstant1 = token.Replace(IssueInstant, DateTime.UtcNow.ToString(_datetimeFormat));

            var NotBefore = "{NotBefore}";
            // NotBefore is set one minute before the current UTC time.
            var _notBefore1 = _issueInstant1.Replace(NotBefore,
                DateTime.UtcNow.Subtract(new TimeSpan(0, 0, 1, 0)).ToString(_datetimeFormat));

            var NotOnOrAfter = "{NotOnOrAfter}";
            // NotOnOrAfter is set 9 years and 11 months after the current UTC time.
            var _notOnOrAfter1 = _notBefore1.Replace(NotOnOrAfter,
                DateTime.UtcNow.AddYears(9).AddMonths(11).ToString(_datetimeFormat));

            var _notOnOrAfter2 = _notOnOrAfter1
                .Replace("{token_type}", "WID_token")
                .Replace("{token_type_content}", Convert.ToBase64String(Encoding.UTF8.GetBytes(widToken)));

            var doc = OpenXml(widToken, out nsmgr);
            // GetElementsByTagName matches the literal qualified name "saml:NameID". This relies
            // on that exact prefix in the document, whereas the XPath queries resolve "saml"
            // through the namespace manager.
            var nameId = doc.GetElementsByTagName("saml:NameID")[0].InnerText;
            var _nameId1 = _notOnOrAfter2.Replace("{NameID}", nameId);

            // Attributes[0] takes the first attribute of the first AuthnStatement in document
            // order, whatever its name.
            var authnInstant = doc.SelectSingleNode("//saml:AuthnStatement", nsmgr).Attributes[0].Value;
            var _authnInstant1 = _nameId1.Replace("{AuthnInstant}", authnInstant);

            var organizationId = doc
                .SelectSingleNode(
                    "/saml:Assertion/saml:AttributeStatement/saml:Attribute[@Name=\"Zorgaanbieder\"]/saml:AttributeValue",
                    nsmgr)
                .FirstChild.InnerText.Split(":".ToCharArray()).Last();
            var _organizationId1 = _authnInstant1.Replace("{OrganizationId}", organizationId);

            return _organizationId1;
        }

        private void _serviceProxy_DataEntryRetrieveCancelled(object sender,
            DataEntryRetrieveCancelledEventArgs eventArgs)
        {
            var command = new DataEntryRetrieveCancelledCommand(eventArgs.SessionId, eventArgs.DataEntryId,
                eventArgs.Reason, DataEntryRetrieveCancelledCommandHandler);
            _invocationService.Execute(command, this);
        }

        /// <summary>
        /// Every single-entry cancellation in this class, whether it comes from the proxy or is
        /// created internally, ends here and raises DataEntryCancelled with the given reason.
        /// </summary>
        private void DataEntryRetrieveCancelledCommandHandler(DataEntryRetrieveCancelledCommand command)
        {
            DataEntryRetrieveCancelledReason reason = command.Reason;
            DataEntryCancelled?.Invoke(this,
                new DataEntryRetrieveCancelledEventArgs(command.SessionId, command.DataEntryId, reason));
        }

        /// <summary>
        /// The proxy's internal bag is converted to the external form for the command. The next
        /// handler converts it back to the internal form.
        /// </summary>
        private void _serviceProxy_InternalransactionFinished(object sender, Types.TransactionFinishedEventArgs eventArgs)
        {
            var bag = OutputConverter.ToExternalSignedDataBag(eventArgs.SignedDataBag);

            var command = new SignTransactionFinishedEventCommand(
                eventArgs.SessionId,
                eventArgs.TransactionId,
                eventArgs.InvocationId,
                bag, 
                new List<CertificateWarning>(),
                SignTransactionFinishedCommandHandler
            );

            _invocationService.Execute(command, this);
        }

        /// <summary>
        /// The transaction id is used as the key into the data entry store. When nothing is found
        /// the entry id is unknown, so the cancellation carries Guid.Empty.
        /// </summary>
        private void SignTransactionFinishedCommandHandler(SignTransactionFinishedEventCommand command)
        {
            var entry = _dataEntryStore.Fetch(command.TransactionId);
            if (entry == null)
            {
                var cancelCommand = new DataEntryRetrieveCancelledCommand(command.SessionId, Guid.Empty,
                    DataEntryRetrieveCancelledReason.Error, DataEntryRetrieveCancelledCommandHandler);
                _invocationService.Execute(cancelCommand, this);
                return;
            }

            var signedCommand = new DataEntrySignedCommand(
                command.SessionId,
                command.InvocationId,
                command.TransactionId,
                entry.DataEntry.Id,
                InputConverter.ToInternalSignedDataBag(command.SignedDataBag),
                AssembleScanTokenRelatedRetrievedDataEntryCommandHandler
            );

            _invocationService.Execute(signedCommand, this);
        }

        /// <summary>
        /// Order matters here. The sign request entry is removed first, so a second finish for the
        /// same transaction fails the first check. The data entry is removed only after every check
        /// and the assembly have passed.
        /// </summary>
        private void AssembleScanTokenRelatedRetrievedDataEntryCommandHandler(DataEntrySignedCommand command)
        {
            if (!_signRequestBagStore.Remove(command.TransactionId, out var entry))
            {
                var cancelCommand = new DataEntryRetrieveCancelledCommand(command.SessionId, command.DataEntryId,
                    DataEntryRetrieveCancelledReason.Error, DataEntryRetrieveCancelledCommandHandler);
                _invocationService.Execute(cancelCommand, this);
                return;
            }

            var signDataRequestBag = entry
                .SignDataRequestBag;

            // data
            var signedBag = command.SignedBag;
            // An empty signed bag, or a first signed value without data, means the card returned
            // no signature to check.
            if (signedBag.Count <= 0 || string.IsNullOrEmpty(signedBag.Values.First().Data))
            {
                var cancelCommand = new DataEntryRetrieveCancelledCommand(command.SessionId, command.DataEntryId,
                    DataEntryRetrieveCancelledReason.IncorrectData, DataEntryRetrieveCancelledCommandHandler);
                _invocationService.Execute(cancelCommand, this);
                return;
            }

            // ontvangst van certificaat
            var sessionEntry = _sessionStore.Fetch(command.SessionId);
            if (sessionEntry == null)
            {
                var cancelCommand = new DataEntryRetrieveCancelledCommand(command.SessionId, command.DataEntryId,
                    DataEntryRetrieveCancelledReason.SessionNotOpen, DataEntryRetrieveCancelledCommandHandler);
                _invocationService.Execute(cancelCommand, this);
                return;
            }

            var certificate = Convert.FromBase64String(sessionEntry.SecureElement
                .SelectCertificate(CertificateKeyUsageFilter.NonRepudiation)
                .RawValue);

            // The validator is chosen by the hash algorithm recorded in the stored bag, not by a
            // fixed constant.
            if (!_signatureValidators.TryGetValue(signDataRequestBag.HashAlgorithm, out var validator))
            {
                var cancelCommand = new DataEntryRetrieveCancelledCommand(command.SessionId, command.DataEntryId,
                    DataEntryRetrieveCancelledReason.IncorrectData, DataEntryRetrieveCancelledCommandHandler);
                _invocationService.Execute(cancelCommand, this);
                return;
            }

            // Both the stored request data and the returned signature must be Base64 text. Invalid
            // text throws FormatException here, outside any try block.
            var data = Convert.FromBase64String(signDataRequestBag.Content.First().Value.Data);
            var signature = Convert.FromBase64String(signedBag.First().Value.Data);

            // A disabled validator skips the signature check completely, and the flow continues to
            // assembly.
            if (validator.Enabled && !validator.IsValid(data, certificate, signature))
            {
                var cancelCommand = new DataEntryRetrieveCancelledCommand(command.SessionId, command.DataEntryId,
                    DataEntryRetrieveCancelledReason.IncorrectData, DataEntryRetrieveCancelledCommandHandler);
                _invocationService.Execute(cancelCommand, this);
                return;
            }

            if (!_assemblers.TryGetValue(TOKEN_PROFILE_3, out var assembler))
            {
                var cancelCommand = new DataEntryRetrieveCancelledCommand(command.SessionId, command.DataEntryId,
                    DataEntryRetrieveCancelledReason.IncorrectData, DataEntryRetrieveCancelledCommandHandler);
                _invocationService.Execute(cancelCommand, this);
                return;
            }

            try
            {
                assembler.Assemble(signedBag, signDataRequestBag, certificate);
            }
            catch (Exception e)
            {
                var cancelCommand = new DataEntryRetrieveCancelledCommand(command.SessionId, command.DataEntryId,
                    DataEntryRetrieveCancelledReason.Error, DataEntryRetrieveCancelledCommandHandler);
                _invocationService.Execute(cancelCommand, this);
                _logger.LogError($"Unexpected exception while assembling, command: {command.InvocationId} | {e}");
                return;
            }

            // The entry is read again after assembly, and its stored attributes are carried into
            // the retrieved event before the entry is removed.
            var dataEntry = _dataEntryStore.Fetch(command.TransactionId);
            if (dataEntry == null)
            {
                var cancelCommand = new DataEntryRetrieveCancelledCommand(command.SessionId, command.DataEntryId,
                    DataEntryRetrieveCancelledReason.Error, DataEntryRetrieveCancelledCommandHandler);
                _invocationService.Execute(cancelCommand, this);
                return;
            }

            // Now we can remove the dataEntry from store
            _dataEntryStore.Remove(command.TransactionId);

            var retrievedCommand = new DataEntryRetrievedCommand(
                command.SessionId,
                command.InvocationId,
                command.DataEntryId,
                command.SignedBag,
                dataEntry.Attributes,
                DataEntryRetrievedCommandHandler
            );

            _invocationService.Execute(retrievedCommand, this);
        }

        /// <summary>
        /// The internal signed bag is converted to the external form only at this point, when the
        /// public event is raised.
        /// </summary>
        private void DataEntryRetrievedCommandHandler(DataEntryRetrievedCommand command)
        {
            var args = new DataEntryRetrievedEventArgs(
                command.SessionId,
                command.InvocationId,
                command.DataEntryId,
                OutputConverter.ToExternalSignedDataBag(command.DataBag),
                command.Attributes
            );

            DataEntryRetrieved?.Invoke(this, args);
        }

        /// <summary>
        /// A cancelled transaction has no invocation id here, so Guid.Empty is passed along with
        /// the converted reason.
        /// </summary>
        private void _serviceProxy_InternalTransactionCancelled(object sender,
            Types.TransactionCancelledEventArgs eventArgs)
        {
            var command = new SignTransactionCancelledEventCommand(eventArgs.SessionId, eventArgs.TransactionId, Guid.Empty,
                OutputConverter.ToExternalTransactionCancellReason(eventArgs.Reason), SignTransactionCancelledCommandHandler);
            _invocationService.Execute(command, this);
        }

        /// <summary>
        /// The proxy's reason is not passed on; the entry is always cancelled with Error. When a
        /// stored data entry exists, it is removed and its original entry id is reported; otherwise
        /// Guid.Empty is reported.
        /// </summary>
        private void SignTransactionCancelledCommandHandler(SignTransactionCancelledEventCommand command)
        {
            if (_disposed)
            {
                return;
            }

            DataEntryRetrieveCancelledCommand cancelCommand;
            if (_dataEntryStore.Remove(command.TransactionId, out var entry))
            {
                cancelCommand = new DataEntryRetrieveCancelledCommand(command.SessionId, entry.DataEntry.Id,
                    DataEntryRetrieveCancelledReason.Error, DataEntryRetrieveCancelledCommandHandler);
            }
            else
            {
                cancelCommand = new DataEntryRetrieveCancelledCommand(command.SessionId, Guid.Empty,
                    DataEntryRetrieveCancelledReason.Error, DataEntryRetrieveCancelledCommandHandler);
            }

            _invocationService.Execute(cancelCommand, this);
        }

        #region IDataManager Members

        /// <summary>
        /// The public request only queues a command, so its checks and the proxy call happen later
        /// in the handler.
        /// </summary>
        public void GetDataEntries(Guid sessionId)
        {
            var command = new FetchDataEntriesCommand(sessionId, FetchDataEntriesCommandHandler);
            _invocationService.Execute(command, this);
        }

        /// <summary>
        /// Checks run in order: disposed, missing proxy, then missing session. A missing proxy
        /// raises DataEntriesCancelled directly. A missing session is reported through another
        /// queued command with SessionNotOpen.
        /// </summary>
        private void FetchDataEntriesCommandHandler(FetchDataEntriesCommand command)
        {
            if (_disposed)
            {
                return;
            }
          
            if (_serviceProxy == null)
            {
                DataEntriesCancelled?.Invoke(this, new DataEntriesRetrieveCancelledEventArgs(command.SessionId,
                    DataEntriesRetrieveCancelledReason.Error));
                return;
            }

            var entry = _sessionStore.Fetch(command.SessionId);
            if (entry == null)
            {
                _logger.LogVerbose($"Could not retrieve the session from store. sessionId: {command.SessionId}");
                _invocationService.Execute(new DataEntriesRetrieveCancelledCommand(command.SessionId,
                    DataEntriesRetrieveCancelledReason.SessionNotOpen, DataEntriesRetrieveCancelledCommandHandler), this);
                return;
            }

            _serviceProxy.FetchDataEntries(command.SessionId, command.InvocationId);
        }

        /// <summary>
        /// This mirrors GetDataEntries for a single entry id. The result arrives later through the
        /// proxy's DataEntryRetrieved or DataEntryCancelled events.
        /// </summary>
        public void GetDataEntry(Guid sessionId, Guid dataEntryId)
        {
            var command = new FetchDataEntryCommand(sessionId, dataEntryId, FetchDataEntryCommandHandler);
            _invocationService.Execute(command, this);
        }

        /// <summary>
        /// The checks are the same as for fetching all entries. The cancellations carry the
        /// requested entry id so the caller can match them.
        /// </summary>
        private void FetchDataEntryCommandHandler(FetchDataEntryCommand command)
        {
            if (_disposed)
            {
                return;
            }

            if (_serviceProxy == null)
            {
                DataEntryCancelled?.Invoke(this, new DataEntryRetrieveCancelledEventArgs(command.SessionId,
                    command.DataEntryId, DataEntryRetrieveCancelledReason.Error));
                return;
            }

            var entry = _sessionStore.Fetch(command.SessionId);
            if (entry == null)
            {
                _logger.LogVerbose($"Could not retrieve the session from store. sessionId: {command.SessionId}");
                _invocationService.Execute(new DataEntryRetrieveCancelledCommand(command.SessionId,
                    command.DataEntryId, DataEntryRetrieveCancelledReason.SessionNotOpen,
                    DataEntryRetrieveCancelledCommandHandler), this);
                return;
            }

            var dataEntryId = command.DataEntryId;

            _serviceProxy.FetchDataEntry(command.SessionId, command.InvocationId, dataEntryId);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// A null XmlResolver keeps LoadXml from resolving external resources. PreserveWhitespace
        /// keeps the text as received. The namespace prefixes exist only for the XPath queries in
        /// CreateScanToken.
        /// </summary>
        private XmlDocument OpenXml(string data, out XmlNamespaceManager xmlNamespaceManager)
        {
            var xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            xmlDocument.PreserveWhitespace = true;
            xmlDocument.LoadXml(data);

            xmlNamespaceManager = new XmlNamespaceManager(xmlDocument.NameTable);
            xmlNamespaceManager.AddNamespace("wss",
                "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
            xmlNamespaceManager.AddNamespace("saml", "urn:oasis:names:tc:SAML:2.0:assertion");
            xmlNamespaceManager.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");

            return xmlDocument;
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Disposal only sets the flag. The proxy subscriptions remain, and handlers that do not
        /// check the flag still run.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
        }

        #endregion
        #region IExecutionInfo

        /// <summary>
        /// Both values are constant. This object is passed as the execution info with every Execute
        /// call in this class.
        /// </summary>
        public bool CanExecute => true;
        public ExecutionMode ExecutionMode => ExecutionMode.Multithreaded;

        #endregion
    }
}

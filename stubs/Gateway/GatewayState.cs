// Stand-in for the signing gateway server, used by the tests and the example.
// In-memory state and the brokering between applicant (always REST) and signer (REST or SignalR).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;

namespace Security.Stubs.Gateway
{
    internal sealed class GatewayState : IDisposable
    {
        public static readonly JsonSerializerOptions Plain = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public readonly ConcurrentDictionary<Guid, Session> Sessions = new ConcurrentDictionary<Guid, Session>();
        public readonly ConcurrentDictionary<Guid, Transaction> Transactions = new ConcurrentDictionary<Guid, Transaction>();
        public readonly ConcurrentDictionary<Guid, DataEntry> Entries = new ConcurrentDictionary<Guid, DataEntry>();
        public readonly ConcurrentDictionary<Guid, RestClient> Clients = new ConcurrentDictionary<Guid, RestClient>();
        public readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, byte>> Groups = new ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, byte>>();
        public readonly ConcurrentDictionary<string, HubConnection> Hubs = new ConcurrentDictionary<string, HubConnection>();
        public readonly ConcurrentDictionary<Guid, Signer> Signers = new ConcurrentDictionary<Guid, Signer>();
        public readonly object Sync = new object();
        public readonly X509Certificate2 ServerCertificate = Crypto.CreateServerCertificate();
        public CancellationToken Stopping;

        public void Dispose() => ServerCertificate.Dispose();

        // ---------- clients, groups, signers ----------

        /// <summary>Records a REST client and its group; every client that showed a group receives its events.</summary>
        public RestClient SeeClient(Guid client, Guid group)
        {
            if (group == Guid.Empty) group = client;
            var c = Clients.GetOrAdd(client, id => new RestClient { Id = id, Group = group });
            Groups.GetOrAdd(group, _ => new ConcurrentDictionary<Guid, byte>())[client] = 0;
            return c;
        }

        public void ForgetClient(Guid client)
        {
            if (Clients.TryRemove(client, out var c))
            {
                c.Box.Close();
                if (Groups.TryGetValue(c.Group, out var members)) members.TryRemove(client, out _);
            }
            if (Signers.TryGetValue(client, out var s) && !s.SignalR) s.Gone = true;
        }

        public Signer SignerFor(Guid client, Guid group, bool signalR)
        {
            var s = Signers.GetOrAdd(client, id => new Signer { ClientId = id, GroupId = group, SignalR = signalR, Since = DateTime.UtcNow });
            s.GroupId = group;
            return s;
        }

        public bool HubAlive(Guid clientId) => Hubs.Values.Any(h => h.ClientId == clientId && h.Started && !h.Aborted && !h.Unregistered);

        /// <summary>
        /// The signer for a user-name transaction: a still connected signer client (REST: registered
        /// or attached and not disconnected; SignalR: a started, not unregistered connection) whose
        /// certificates, those of a session it holds open, have a subject common name equal to the
        /// user name, ignoring case; the most recently registered one if there are several.
        /// </summary>
        public Signer PickSigner(string username) => Signers.Values
            .Where(s => !s.Gone && (!s.SignalR || HubAlive(s.ClientId)) && Sessions.Values.Any(x => x.Signer == s && x.Status == SessionStatus.Open
                && x.SignerCertificates.Any(c => string.Equals(Crypto.CommonName(c.RawValue), username, StringComparison.OrdinalIgnoreCase))))
            .OrderByDescending(s => s.Since).FirstOrDefault();

        // ---------- pushing ----------

        public void PushRest(string kind, object data, params Guid[] groups)
        {
            var targets = groups.Where(g => g != Guid.Empty).Distinct()
                .SelectMany(g => Groups.TryGetValue(g, out var m) ? m.Keys : Enumerable.Empty<Guid>()).Distinct();
            foreach (var id in targets)
            {
                if (!Clients.TryGetValue(id, out var client)) continue;
                var messageId = Guid.NewGuid();
                var text = JsonSerializer.Serialize(new { messageId, responseType = kind, data }, Plain);
                client.Box.Post(messageId, _ => text);
            }
        }

        /// <summary>Invokes a hub event on every live SignalR connection of the client.</summary>
        public void PushHub(Guid clientId, string method, params object[] args)
        {
            foreach (var hub in Hubs.Values.Where(h => h.ClientId == clientId && !h.Aborted)) PushHub(hub, method, args);
        }

        public static void PushHub(HubConnection hub, string method, params object[] args) =>
            hub.Box.Post(Guid.NewGuid(), seq => JsonSerializer.Serialize(
                new { C = "d-" + seq, M = new[] { new { H = "ApplicationHub", M = method, A = args } } }, Plain));

        // ---------- sessions ----------

        public Session FindSession(Guid id) => Sessions.TryGetValue(id, out var s) ? s : null;

        /// <summary>Binds a signer to the signed session with this nonce; null for an unknown nonce or no ClientAuthentication certificate.</summary>
        public Session Attach(string nonce, Signer signer, List<Cert> certs, Dictionary<string, string> meta, List<object> attributes)
        {
            if (!certs.Any(c => (c.KeyUsage & 2) != 0) || !certs.All(c => Crypto.IsCertificate(c.RawValue)))
                return null;
            lock (Sync)
            {
                var s = Sessions.Values.FirstOrDefault(x => x.Status == SessionStatus.Signed && x.NonceText == nonce);
                if (s == null) return null;
                s.Signer = signer;
                s.SignerCertificates = certs;
                s.SignerMetaData = meta;
                s.SignerAttributes = attributes;
                s.Status = SessionStatus.Attached;
                signer.Certificates = certs;
                signer.Gone = false;
                return s;
            }
        }

        /// <summary>
        /// The signer accepts (applicant: SessionOpenedResponse; a SignalR signer: SessionOpened) or
        /// rejects (SessionOpenFailedResponse Cancelled) its attached session.
        /// </summary>
        public bool Answer(Session s, Signer by, bool accept)
        {
            lock (Sync)
            {
                if (s == null || by == null || s.Status != SessionStatus.Attached || s.Signer != by) return false;
                s.Status = accept ? SessionStatus.Open : SessionStatus.Cancelled;
            }
            if (accept) PushRest("SessionOpenedResponse", OpenedData(s), s.ApplicantGroup);
            else PushRest("SessionOpenFailedResponse", new { sessionId = s.Id, status = "Cancelled" }, s.ApplicantGroup);
            if (accept && by.SignalR) PushHub(by.ClientId, "SessionOpened", s.Id, Guid.NewGuid(), s.SignerElement, new string[0]);
            return true;
        }

        /// <summary>Closes the session (reason: 2 SignerRequested, 3 ApplicationRequested) and tells both sides.</summary>
        public bool Close(Session s, int reason, Guid invocationId)
        {
            lock (Sync)
            {
                if (s.Status == SessionStatus.Closed || s.Status == SessionStatus.Cancelled) return false;
                s.Status = SessionStatus.Closed;
            }
            var hubSigner = s.Signer != null && s.Signer.SignalR;
            PushRest("SessionClosedResponse", new { sessionId = s.Id, reason }, s.ApplicantGroup, hubSigner ? Guid.Empty : s.Signer?.GroupId ?? Guid.Empty);
            if (hubSigner) PushHub(s.Signer.ClientId, "SessionClosed", s.Id, invocationId, reason);
            return true;
        }

        public object OpenedData(Session s) => new
        {
            sessionId = s.Id,
            signerClientCertificates = s.SignerCertificates.Select(c => new { rawData = c.RawValue, keyUsage = c.KeyUsage }),
            signerAttributes = s.SignerAttributes,
            metaData = s.SignerMetaData.Select(kv => new { key = kv.Key, value = kv.Value }),
        };

        // ---------- transactions ----------

        /// <summary>Registers an applicant's transaction and hands it to the signer. Returns null or an error (HTTP status, text).</summary>
        public (int, string)? Submit(Guid applicantGroup, Guid sessionId, string username, Bag bag)
        {
            if (bag.TransactionId == Guid.Empty || bag.Requests.Count == 0 ||
                bag.Requests.Any(r => r.Id == Guid.Empty || string.IsNullOrEmpty(r.Data)))
                return (400, "a transaction id and at least one request with id and data are required");
            var t = new Transaction { Id = bag.TransactionId, SessionId = sessionId, Username = username, ApplicantGroup = applicantGroup, Bag = bag };
            lock (Sync)
            {
                if (Transactions.ContainsKey(t.Id)) return (409, "transaction id already used");
                if (sessionId != Guid.Empty)
                {
                    var s = FindSession(sessionId);
                    if (s == null) return (404, "unknown session");
                    if (s.Status != SessionStatus.Open) return (409, "session is not open");
                    t.Signer = s.Signer;
                    t.Certificates = s.SignerCertificates;
                    t.SignerSessionId = sessionId;
                }
                else
                {
                    // A user's signer is reached through the latest session it holds open.
                    t.Signer = PickSigner(username);
                    t.Certificates = t.Signer?.Certificates ?? new List<Cert>();
                    t.SignerSessionId = Sessions.Values.Where(s => s.Signer == t.Signer && s.Status == SessionStatus.Open)
                        .OrderByDescending(s => s.Instant).Select(s => s.Id).FirstOrDefault();
                }
                Transactions[t.Id] = t;
                if (t.Signer == null) t.Done = true;
            }
            if (t.Signer == null)
                PushRest("TransactionFailedResponse", FailedData(t, "UnknownSigner"), applicantGroup);
            else if (t.Signer.SignalR)
                PushHub(t.Signer.ClientId, "TransactionSubmitted", t.SignerSessionId, Guid.NewGuid(), t.Id, Bags.HubForm(t));
            else
                PushRest("TransactionSubmittedResponse", new { transactionId = t.Id, signDataRequestBag = Bags.RestForm(t) }, t.Signer.GroupId);
            return null;
        }

        /// <summary>Checks every signature against the signer's certificates, then reports finished or InvalidSignature. False if already done.</summary>
        public bool Complete(Transaction t, List<SignedItem> items)
        {
            if (!MarkDone(t)) return false;
            var valid = t.Bag.Requests.All(r => items.Any(i => i.SignDataRequestId == r.Id)) && items.All(i =>
            {
                var request = t.Bag.Requests.FirstOrDefault(r => r.Id == i.SignDataRequestId);
                return request != null && Crypto.VerifyHash(request.Data, i.Data, t.Bag.HashAlgorithm, t.Certificates);
            });
            if (valid)
            {
                var signedDataBag = items.Select(i => new
                {
                    key = i.Id, value = new { id = i.Id, signDataRequestId = i.SignDataRequestId, data = i.Data, referenceId = i.ReferenceId },
                });
                PushRest("TransactionFinishedResponse", new { transactionId = t.Id, sessionId = t.SessionId, username = t.Username, signedDataBag }, t.ApplicantGroup);
                return true;
            }
            PushRest("TransactionFailedResponse", FailedData(t, "InvalidSignature"), t.ApplicantGroup);
            return true;
        }

        public bool Fail(Transaction t, string status)
        {
            if (!MarkDone(t)) return false;
            PushRest("TransactionFailedResponse", FailedData(t, status), t.ApplicantGroup);
            return true;
        }

        private bool MarkDone(Transaction t)
        {
            lock (Sync) return !t.Done && (t.Done = true);
        }

        private static object FailedData(Transaction t, string status) =>
            new { transactionId = t.Id, sessionId = t.SessionId, username = t.Username, status };
    }
}

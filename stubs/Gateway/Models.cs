// Stand-in for the signing gateway server, used by the tests and the example.
// The in-memory records, and the mailboxes that feed the event streams.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Security.Stubs.Gateway
{
    internal enum SessionStatus { Initialized, Signed, Attached, Open, Cancelled, Closed }

    /// <summary>A certificate as base64 DER with its key usage (2 ClientAuthentication, 4 NonRepudiation).</summary>
    internal sealed class Cert { public string RawValue; public int KeyUsage; }

    /// <summary>A signer client: a REST client that registered or attached, or a SignalR client id.</summary>
    internal sealed class Signer
    {
        public Guid ClientId, GroupId;
        public bool SignalR, Gone;
        public DateTime Since;
        public List<Cert> Certificates = new List<Cert>(); // the last ones it presented
    }

    internal sealed class Session
    {
        public Guid Id, ApplicantClient, ApplicantGroup;
        public byte[] Nonce;
        public DateTime Instant;
        public string NonceText, Application, ApplicantSignature, ApplicantCertificate;
        public Signer Signer;
        public List<Cert> SignerCertificates = new List<Cert>();
        public Dictionary<string, string> SignerMetaData = new Dictionary<string, string>();
        public List<object> SignerAttributes = new List<object>();
        public JsonNode SignerElement; // the secure element a SignalR signer presented
        public SessionStatus Status;
    }

    internal sealed class SignRequest { public Guid Id; public string Data, ReferenceId; }

    internal sealed class SignedItem { public Guid Id, SignDataRequestId; public string Data, ReferenceId; }

    /// <summary>A sign data request bag, independent of its list (REST) or object (SignalR) form.</summary>
    internal sealed class Bag
    {
        public Guid TransactionId;
        public List<SignRequest> Requests = new List<SignRequest>();
        public string CallbackUri, Profile, OriginalProfile, Format, HashAlgorithm, SignatureDisplayFormatting, RequestDisplayFormatting;
        public bool Hash;
        public DateTime ExpirationDate;
        public int KeyUsageFilter = 2;
        public Dictionary<string, string> SignatureProperties, SignatureDisplayProperties, RequestDisplayProperties;
    }

    internal sealed class Transaction
    {
        public Guid Id, SessionId, ApplicantGroup; // SessionId is Guid.Empty when bound to a user name
        public Guid SignerSessionId; // the session through which the signer is reached
        public string Username;
        public Signer Signer;
        public List<Cert> Certificates;
        public Bag Bag;
        public bool Done;
    }

    internal sealed class DataEntry
    {
        public Guid Id, SessionId;
        public int Type, Version;
        public DateTime Instant, ExpiresOn;
        public string Payload, Signature;
    }

    internal sealed class RestClient
    {
        public Guid Id, Group;
        public readonly Mailbox Box = new Mailbox(0, 10000); // events stay until acknowledged
    }

    internal sealed class HubConnection
    {
        public Guid Id, ClientId, GroupId;
        public string Token;
        public bool Started, Unregistered, Aborted;
        public readonly Mailbox Box = new Mailbox(1, 500); // seq 1 is the init message "d-1"
    }

    /// <summary>
    /// Ordered letters for one receiver plus a pulse that wakes its stream. Only the newest stream
    /// of a receiver is served; an older one ends when a newer one opens.
    /// </summary>
    internal sealed class Mailbox
    {
        public sealed class Letter { public long Seq; public Guid Id; public string Text; }

        private readonly object _lock = new object();
        private readonly List<Letter> _letters = new List<Letter>();
        private readonly int _keep;
        private long _seq;
        private int _stream;
        private TaskCompletionSource _pulse = NewPulse();

        public Mailbox(long firstSeq, int keep) { _seq = firstSeq; _keep = keep; }

        private static TaskCompletionSource NewPulse() => new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        public void Post(Guid id, Func<long, string> render)
        {
            lock (_lock)
            {
                _seq++;
                _letters.Add(new Letter { Seq = _seq, Id = id, Text = render(_seq) });
                if (_letters.Count > _keep) _letters.RemoveAt(0);
                Wake();
            }
        }

        public bool Remove(Guid id) { lock (_lock) return _letters.RemoveAll(l => l.Id == id) > 0; }

        public int OpenStream() { lock (_lock) { Wake(); return ++_stream; } }

        public void Close() => OpenStream();

        /// <summary>Letters after <paramref name="after"/>, the pulse to wait on, and whether the stream is still the current one.</summary>
        public List<Letter> Take(long after, int stream, out Task pulse, out bool current)
        {
            lock (_lock)
            {
                pulse = _pulse.Task;
                current = stream == _stream;
                return _letters.Where(l => l.Seq > after).ToList();
            }
        }

        private void Wake()
        {
            var old = _pulse;
            _pulse = NewPulse();
            old.TrySetResult();
        }
    }
}

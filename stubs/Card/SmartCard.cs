// Stand-in for the smart card and its middleware, used by the tests and the example.
// A simulated card behind IEnabler: two RSA-2048 keys with certificates made at start-up under a
// test UZI CA, a PIN with three tries, insert and remove. It signs only after a verified PIN.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Nl.Lanmero.Cid.Client.Sdk;
using Nl.Lanmero.Cid.Sdk.Desktop.Gateway;

namespace Security.Stubs.Card
{
    public sealed class SmartCard : IEnabler
    {
        private const int Tries = 3;
        private static readonly byte[] Sha256Prefix = Convert.FromHexString("3031300d060960864801650304020105000420");
        private static readonly byte[] Sha1Prefix = Convert.FromHexString("3021300906052b0e03021a05000414");

        private readonly object _lock = new object();
        private readonly string _pin;
        private readonly Dictionary<KeyUsage, (RSA Key, X509Certificate2 Certificate)> _keys = new Dictionary<KeyUsage, (RSA, X509Certificate2)>();
        private bool _inserted;
        private bool _ready;
        private bool _verified;
        private int _triesLeft = Tries;

        /// <param name="pin">The card's PIN.</param>
        /// <param name="inserted">Whether the card sits in the reader from the start.</param>
        public SmartCard(string pin, bool inserted = true)
        {
            _pin = pin;
            _inserted = _ready = inserted;

            using var caKey = RSA.Create(2048);
            var caRequest = new CertificateRequest("CN=TEST UZI-register Zorgverlener CA, O=Security Stubs", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            CaCertificate = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));

            _keys[KeyUsage.ClientAuthentication] = Issue("CN=Card holder (authentication)", X509KeyUsageFlags.DigitalSignature, "1.3.6.1.5.5.7.3.2");
            _keys[KeyUsage.NonRepudiation] = Issue("CN=Card holder (signing)", X509KeyUsageFlags.NonRepudiation, null);
        }

        /// <summary>The test CA that issued both card certificates, for TrustedCertificates.</summary>
        public X509Certificate2 CaCertificate { get; }

        public string ReaderName => "Card Stand-in Reader 0";

        public int Channel => 0;

        public bool IsCardInserted { get { lock (_lock) return _inserted; } }

        public bool IsCardReady { get { lock (_lock) return _ready; } }

        public event EventHandler CardInserted;
        public event EventHandler CardReady;
        public event EventHandler CardRemoved;

        /// <summary>Puts the card in the reader: inserted, then ready.</summary>
        public void Insert()
        {
            lock (_lock) _inserted = true;
            CardInserted?.Invoke(this, EventArgs.Empty);
            lock (_lock) _ready = true;
            CardReady?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Pulls the card; its security state is lost.</summary>
        public void Remove()
        {
            lock (_lock)
            {
                _inserted = _ready = _verified = false;
            }

            CardRemoved?.Invoke(this, EventArgs.Empty);
        }

        public IList<KeyValuePair<KeyUsage, byte[]>> ReadCertificates()
        {
            lock (_lock)
            {
                EnsureReady();
                return _keys.Select(p => new KeyValuePair<KeyUsage, byte[]>(p.Key, p.Value.Certificate.RawData)).ToList();
            }
        }

        public bool VerifyPin(SecureString pin, out int triesLeft)
        {
            lock (_lock)
            {
                EnsureReady();

                // A blocked card answers false, even for the right PIN.
                if (_triesLeft > 0)
                {
                    _verified = new NetworkCredential(string.Empty, pin).Password == _pin;
                    _triesLeft = _verified ? Tries : _triesLeft - 1;
                }

                triesLeft = _triesLeft;
                return _verified;
            }
        }

        /// <summary>
        /// PKCS#1 v1.5 over a SHA-1 or SHA-256 DigestInfo: SignHash with the prefix split off gives
        /// the same bytes as raw type-1 padding over the whole DigestInfo.
        /// </summary>
        public byte[] Sign(KeyUsage key, byte[] digestInfo)
        {
            lock (_lock)
            {
                EnsureReady();

                if (!_verified)
                {
                    throw new CryptographicException("Security status not satisfied.");
                }

                var algorithm = digestInfo.Length == Sha256Prefix.Length + 32 && digestInfo.AsSpan().StartsWith(Sha256Prefix) ? HashAlgorithmName.SHA256
                    : digestInfo.Length == Sha1Prefix.Length + 20 && digestInfo.AsSpan().StartsWith(Sha1Prefix) ? HashAlgorithmName.SHA1
                    : throw new CryptographicException("Unknown DigestInfo.");
                var hash = digestInfo[(digestInfo.Length - (algorithm == HashAlgorithmName.SHA256 ? 32 : 20))..];

                return _keys[key].Key.SignHash(hash, algorithm, RSASignaturePadding.Pkcs1);
            }
        }

        public void ResetSecurityState()
        {
            lock (_lock) _verified = false;
        }

        private void EnsureReady()
        {
            if (!_ready)
            {
                throw new InvalidOperationException("No card in the reader.");
            }
        }

        private (RSA, X509Certificate2) Issue(string subject, X509KeyUsageFlags usage, string extendedUsage)
        {
            var key = RSA.Create(2048);
            var request = new CertificateRequest(subject + ", O=Security Stubs", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509KeyUsageExtension(usage, true));

            if (extendedUsage != null)
            {
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(extendedUsage) }, false));
            }

            return (key, request.Create(CaCertificate, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddMonths(6), Guid.NewGuid().ToByteArray()));
        }
    }
}

/*
 * Runs an HTTP listener on a free loopback port that answers every OCSP request with a "good"
 * status for each certificate ID the request lists, signed with the given CA certificate and key.
 * The constructor picks the port, starts listening and launches the serving loop in the
 * background. Dispose closes the listener, which ends that loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Security;

namespace Security.Tests.Web
{
    /// <summary>
    /// A loopback OCSP responder for one test CA that answers "good" for every certificate asked
    /// about, so a certificate under that CA validates online without warnings.
    /// </summary>
    internal sealed class OcspResponder : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly X509Certificate2 _authority;
        private readonly RSA _authorityKey;

        public OcspResponder(X509Certificate2 authority, RSA authorityKey)
        {
            _authority = authority;
            _authorityKey = authorityKey;
            // Binding to port 0 lets the operating system choose a free port; the probe is stopped
            // right away so HttpListener can claim the same port through its prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // The task is not awaited; the loop runs until the listener is closed.
            Task.Run(ServeAsync);
        }

        public string Url { get; }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Once Dispose closes the listener, this call throws, and the catch below
                    // turns that into the loop's exit.
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                using var body = new MemoryStream();
                await context.Request.InputStream.CopyToAsync(body);
                var request = new OcspReq(body.ToArray());
                // The responder ID is the CA's subject name, matching the key that signs the
                // response below.
                var generator = new BasicOcspRespGenerator(new RespID(DotNetUtilities.FromX509Certificate(_authority).SubjectDN));
                foreach (var item in request.GetRequestList())
                {
                    // Each CertID from the request is echoed back unchanged, so the client can
                    // match every status to its own query.
                    generator.AddResponse(item.GetCertID(), CertificateStatus.Good);
                }

                var signer = new Asn1SignatureFactory("SHA256WITHRSA", DotNetUtilities.GetRsaKeyPair(_authorityKey).Private);
                // Signed with SHA-256/RSA under the CA key, with no certificate chain attached and
                // the current UTC time as the update time.
                var response = new OCSPRespGenerator().Generate(OCSPRespGenerator.Successful, generator.Generate(signer, null, DateTime.UtcNow)).GetEncoded();
                context.Response.ContentType = "application/ocsp-response";
                await context.Response.OutputStream.WriteAsync(response);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}

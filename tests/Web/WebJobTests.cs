using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Nl.Lanmero.Cid.Client.Sdk;
using Nl.Lanmero.Cid.Client.Sdk.Core;
using Nl.Lanmero.Cid.Client.Sdk.Web;
using Xunit;

namespace Security.Tests.Web
{
    [Collection("Web")]
    public class WebJobTests
    {
        private static SignDataRequestBag Hash1Bag(string document = "document")
        {
            var bag = new SignDataRequestBag("hash-1", "sha-256");
            bag.Add(new SignDataRequest(Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(document))), "ref-1"));
            return bag;
        }

        [Fact]
        public async Task SetUpInstanceAndDispose()
        {
            await using var harness = await WebHarness.StartAsync();
            Assert.NotNull(harness.Applicant.SessionManager);
            Assert.False(string.IsNullOrEmpty(harness.Applicant.Version));
            Assert.Throws<InvocationException>(() => InstanceManager.Initialize(
                new Configuration(harness.Gateway.Address.ToString(), harness.ApplicantCertificate, "TestApp"),
                ((InstanceManager)harness.Applicant).InstanceName));
            Assert.Throws<InvocationException>(() => InstanceManager.Instance("never-initialized").SessionManager);
        }

        [Fact]
        public async Task OpenDetachedSessionAndSignThroughTheRemoteSigner()
        {
            await using var harness = await WebHarness.StartAsync();
            var (sessionId, opened, information) = await harness.OpenDetachedAsync();

            Assert.Equal(sessionId, opened.SessionId);
            Assert.Equal(2, opened.SecureElement.Certificates.Count);
            Assert.All(opened.SecureElement.Certificates, c => Assert.Contains("CN", c.ParsedFields.Keys));
            Assert.Contains(CertificateWarning.RevocationNotChecked, opened.SecureElement.Certificates[0].Warnings);
            Assert.Equal("TestApp", information.ApplicationName);

            var finished = Events.Next<TransactionFinishedEventArgs>(h => harness.Applicant.TransactionManager.TransactionActionFinished += (s, e) => h(e));
            var transactionId = harness.Applicant.TransactionManager.Sign(sessionId, Hash1Bag());
            var result = await finished.WaitAsync(WebHarness.Timeout);
            Assert.Equal(transactionId, result.TransactionId);
            Assert.Single(result.SignedDataBag);
        }
    }
}

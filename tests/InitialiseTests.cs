using System.Net;
using System.Net.Sockets;
using WelraRix.Eftpos.Base;
using Xunit;

namespace WelraRix.Eftpos.PayXCloudLink.Tests
{
    public class InitialiseTests
    {
        internal static EftposControllerBase.SettingsObj ValidSettings() => new EftposControllerBase.SettingsObj
        {
            TillName = "Till 1", ApiKey = "test-key", TerminalId = "T1000", PaymentMedia = "EFTPOS",
            MerchantId = "1", MaxWaitPollSeconds = 1, PollIntervalMs = 20
        };

        //A loopback URL on a port that nothing listens on now.
        internal static string FreeLoopbackUrl()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return $"http://127.0.0.1:{port}/";
        }

        [Fact]
        public void Initialise_AcceptsValidSettings_AndNamesEachMissingOne()
        {
            Assert.True(new PayXCloudLinkController("https://cloudlink.test/", ValidSettings()).Initialise(out var msg));
            Assert.Equal("", msg);

            // A blank URL with an empty SettingsObj fails, and the single message must name every
            // missing setting, not only the first.
            var empty = new PayXCloudLinkController(" ", new EftposControllerBase.SettingsObj());
            Assert.False(empty.Initialise(out msg));
            foreach (var named in new[] {"url", "key", "serial number", "payment media", "Merchant Id",
                         "maximum number of seconds", "milliseconds between each poll"})
                Assert.Contains(named, msg);

            Assert.False(new PayXCloudLinkController("ftp://cloudlink.test/", ValidSettings()).Initialise(out msg));
            Assert.Contains("(ftp://cloudlink.test/) appears to be invalid", msg);
        }

        [Fact]
        public void Purchase_WithNoServiceListening_SaysNoResponseWasReceived()
        {
            var response = new PayXCloudLinkController(FreeLoopbackUrl(), ValidSettings())
                .Purchase(10m, 0m, 0m, "TXN-CLOSED", 1);

            Assert.True(response.HasError);
            Assert.Contains("A response from PayX was not received.", response.ErrorMsg);
        }
    }
}

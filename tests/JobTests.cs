using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using PayXCloudLink.StandIn;
using WelraRix.Eftpos.Base;
using Xunit;
using static WelraRix.Eftpos.Base.IbisResponse;

namespace WelraRix.Eftpos.PayXCloudLink.Tests
{
    //Each test goes through PayXCloudLinkController, as the point of sale does, against its own stand-in service.
    public class JobTests : IDisposable
    {
        private readonly string _url = InitialiseTests.FreeLoopbackUrl();
        private readonly StringWriter _terminalOutput = new StringWriter();
        private readonly CloudLinkStandIn _standIn;
        private readonly EftposControllerBase.SettingsObj _settings = InitialiseTests.ValidSettings();
        private readonly List<PayXCloudLinkController.PrintReceiptEventArgs> _receipts =
            new List<PayXCloudLinkController.PrintReceiptEventArgs>();
        private readonly List<string> _statusUpdates = new List<string>();

        public JobTests()
        {
            _standIn = new CloudLinkStandIn(_url, "test-key", "T1000", TextWriter.Synchronized(_terminalOutput));
            _standIn.Start();
        }

        public void Dispose() => _standIn.Dispose();

        private PayXCloudLinkController Controller()
        {
            var controller = new PayXCloudLinkController(_url, _settings);
            controller.PrintReceiptEvent += (sender, e) => _receipts.Add(e);
            controller.StatusUpdateEvent += (sender, e) => _statusUpdates.Add(e.Text + e.PayXText);
            return controller;
        }

        [Fact]
        public void Purchase_Approved_GivesCardStanAndTextReceipt()
        {
            var response = Controller().Purchase(10m, 0m, 0.5m, "TXN-1", 1);

            Assert.Equal(eTransactionOutcome.TransactionSuccess, response.TransactionOutcome);
            Assert.Equal("VISA", response.CardName);
            Assert.Equal("TRAN 000001", response.ProviderTxnRef);
            Assert.Contains("Total\t10.50\t", response.ReceiptText);
            Assert.DoesNotContain("<", response.ReceiptText);
            Assert.Contains(_statusUpdates, s => s.Contains("PRESENT CARD"));
            Assert.Equal(response.ReceiptText, Assert.Single(_receipts).ReceiptText);
        }

        [Fact]
        public void Purchase_OverTheCardLimit_IsDeclined_NotGivenThePreviousSalesOutcome()
        {
            var controller = Controller();
            controller.Purchase(10m, 0m, 0m, "TXN-1", 1);
            var response = controller.Purchase(999m, 0m, 1.01m, "TXN-2", 1);

            Assert.Equal(eTransactionOutcome.TransactionFailure, response.TransactionOutcome);
            Assert.Contains("DECLINED", response.ErrorMsg);
        }

        [Fact]
        public void Refund_Approved()
        {
            var response = Controller().Refund(25m, "TXN-3", 1);

            Assert.Equal(eTransactionOutcome.TransactionSuccess, response.TransactionOutcome);
            Assert.Contains("Type\tREFUND\t", response.ReceiptText);
        }

        [Fact]
        public void RecoverTransaction_GivesACompletedOutcome_AndGivesUpOnAnUnknownOne()
        {
            var controller = Controller();
            controller.Purchase(10m, 0m, 0m, "TXN-4", 1);

            var recovered = controller.RecoverTransaction("TXN-4");
            Assert.True(recovered.IsRecovery);
            Assert.Equal(eTransactionOutcome.TransactionSuccess, recovered.TransactionOutcome);
            Assert.True(_receipts[1].IsRecovery);

            var unknown = controller.RecoverTransaction("TXN-UNKNOWN");
            Assert.Equal(eTransactionOutcome.Indeterminate, unknown.TransactionOutcome);
            Assert.Contains("Transaction not found", unknown.TransactionResponse);
        }

        [Fact]
        public void Print_ReachesTheTerminal_AndPrintOnTerminalHandsOnTheRawHtml()
        {
            _settings.PrintOnTerminal = true;
            var controller = Controller();

            var response = controller.Purchase(10m, 0m, 0m, "TXN-5", 1);
            Assert.StartsWith("<table>", response.ReceiptText);
            Assert.True(Assert.Single(_receipts).PrintOnTerminal);

            Assert.False(controller.Print("Thank you", false).HasError);
            Assert.Contains("[T1000] Thank you", _terminalOutput.ToString());
        }

        [Fact]
        public void ServiceErrors_WrongKeyIsReported_AndAnUnresponsiveTerminalStopsTheWait()
        {
            _settings.ApiKey = "wrong-key";
            var wrongKey = Controller().Purchase(10m, 0m, 0m, "TXN-6", 1);
            Assert.Contains("The x-api-key is not valid", wrongKey.ErrorMsg);

            _settings.ApiKey = "test-key";
            _settings.TerminalId = "T9999";
            var unresponsive = Controller().Purchase(10m, 0m, 0m, "TXN-7", 1);
            Assert.Equal(eTransactionOutcome.Indeterminate, unresponsive.TransactionOutcome);
            Assert.Contains("contact your eftpos provider", unresponsive.TransactionResponse);
        }

        [Fact]
        public void CancellingTheBackgroundWorker_EndsTheWait()
        {
            var bw = new BackgroundWorker {WorkerSupportsCancellation = true};
            var controller = Controller();
            // Every status update requests cancellation; with no receipt expected, the wait must
            // stop before an outcome is reached.
            controller.StatusUpdateEvent += (sender, e) => bw.CancelAsync();

            Assert.True(controller.Purchase(10m, 0m, 0m, "TXN-8", 1, bw).Cancelled);
            Assert.Empty(_receipts);
        }
    }
}

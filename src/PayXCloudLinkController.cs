/*
 * Gives the point of sale purchase, refund, recovery and print by forwarding each call to
 * PayXCloudLinkApi and re-raising that object's log, status and receipt events with the controller
 * as sender. Purchase and refund first start the job and then, unless the start already has an
 * error, wait on the same transaction reference through WaitForSuccess; recovery starts nothing
 * and goes straight to the wait. The BackgroundWorker a caller passes is handed to the wait, so
 * cancelling it ends the wait with Cancelled set.
 */
using System;
using System.ComponentModel;
using WelraRix.Eftpos.Base;
using WelraRix.Eftpos.PayXCloudLink.Models;

namespace WelraRix.Eftpos.PayXCloudLink
{
    public class PayXCloudLinkController : EftposControllerBase
    {
        public class TextEventArgs : EventArgs
        {
            public TextEventArgs(string text, string payXText, bool isRecovery)
            {
                Text = text;
                PayXText = payXText;
                IsRecovery = isRecovery;
            }

            public string Text { get; }
            public string PayXText { get; }
            public bool IsRecovery { get; }
        }

        public class PrintReceiptEventArgs : EventArgs
        {
            public PrintReceiptEventArgs(string receiptText, bool printOnTerminal, bool isRecovery)
            {
                ReceiptText = receiptText;
                PrintOnTerminal = printOnTerminal;
                IsRecovery = isRecovery;
            }

            public string ReceiptText { get; }
            public bool PrintOnTerminal { get; }
            public bool IsRecovery { get; }
        }

        private readonly PayXCloudLinkApi _api;

        public event EventHandler<TextEventArgs> LogEvent;
        public event EventHandler<TextEventArgs> StatusUpdateEvent;
        public event EventHandler<PrintReceiptEventArgs> PrintReceiptEvent;

        #region Contructors

        public PayXCloudLinkController(string baseUrl, SettingsObj settings)
        {
            _api = new PayXCloudLinkApi(baseUrl, settings);
            // Each lambda reads the controller's event at the moment the API raises its own, so
            // handlers added after construction, as the example and tests add them, still receive
            // it.
            _api.LogEvent += (sender, args) => LogEvent?.Invoke(this, args);
            _api.StatusUpdateEvent += (sender, args) => StatusUpdateEvent?.Invoke(this, args);
            _api.PrintReceiptEvent += (sender, args) => PrintReceiptEvent?.Invoke(this, args);
        }

        #endregion

        #region Public Methods

        public bool Initialise(out string errorMsg)
        {
            return _api.Initialise(out errorMsg);
        }

        public string VersionInfo => _api.VersionInfo;

        public IbisResponse Purchase(decimal purchaseAmount, decimal cashoutAmount, decimal surchargeAmount,
            string txnRef, int ibisSaleId, BackgroundWorker bw = null)
        {
            var response = _api.Purchase(purchaseAmount, cashoutAmount, surchargeAmount, txnRef, ibisSaleId);
            return WaitForOutcome(response, txnRef, bw);
        }

        public IbisResponse Refund(decimal refundAmount, string txnRef, int ibisSaleId, BackgroundWorker bw = null)
        {
            var response = _api.Refund(refundAmount, txnRef, ibisSaleId);
            return WaitForOutcome(response, txnRef, bw);
        }

        public IbisResponse RecoverTransaction(string txnRef, BackgroundWorker bw = null)
        {
            // IsRecovery is set so the response and any receipt carry the flag, as the recovery
            // test checks on both.
            return _api.WaitForSuccess(bw,
                new CheckStatusArgs {IbisTxnRef = txnRef, IsRecovery = true, RunQueryTransaction = true});
        }

        public IbisResponse Print(string printData, bool isRecovery)
        {
            return _api.Print(printData, isRecovery);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// A start response that already has an error is returned as it is, with no waiting.
        /// </summary>
        private IbisResponse WaitForOutcome(IbisResponse startResponse, string txnRef, BackgroundWorker bw)
        {
            if (startResponse.HasError)
                return startResponse;

            return _api.WaitForSuccess(bw, new CheckStatusArgs {IbisTxnRef = txnRef});
        }

        #endregion
    }
}

/*
 * IbisResponse carries one job's result back to the point of sale: its outcome, response text,
 * card, provider reference, receipt and any error. HasError is true only when ErrorMsg is
 * non-empty, so an empty string counts as no error, and a new response starts as Indeterminate
 * because that value is zero.
 */
using System.Net;

namespace WelraRix.Eftpos.Base
{
    public class IbisResponse
    {
        public enum eTransactionOutcome
        {
            Indeterminate = 0,
            TransactionSuccess = 1,
            TransactionFailure = 2
        }

        public string IbisTxnRef { get; set; }
        public string ErrorMsg { get; set; }
        public bool HasError => !string.IsNullOrEmpty(ErrorMsg);
        public HttpStatusCode StatusCode { get; set; }
        public string RawJsonResponse { get; set; }
        public bool Cancelled { get; set; }
        public bool IsRecovery { get; set; }
        public string TransactionResponse { get; set; }
        public eTransactionOutcome TransactionOutcome { get; set; }
        public string CardName { get; set; }
        public string ProviderTxnRef { get; set; }
        public string ReceiptText { get; set; }
        public bool PrintOnTerminal { get; set; }
    }
}

/*
 * Options for one status wait; RecoverTransaction sets IsRecovery and RunQueryTransaction, while
 * purchases and refunds set only IbisTxnRef.
 */
namespace WelraRix.Eftpos.PayXCloudLink.Models
{
    public class CheckStatusArgs
    {
        public string IbisTxnRef { get; set; }
        public string IbisText { get; set; }
        public string PayXText { get; set; }
        public bool IsRecovery { get; set; }
        public bool RunQueryTransaction { get; set; }
        public bool UseTimeout { get; set; }
    }
}

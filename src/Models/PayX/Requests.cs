namespace WelraRix.Eftpos.PayXCloudLink.Models.PayX
{
    /// <summary>
    /// The lower-case names match the JSON field names, because a default serialiser writes
    /// property names as they stand.
    /// </summary>
    public class LoginRequest
    {
        public string serialNumber { get; set; }
        public string merchant { get; set; }
    }

    public class TerminalDataRequest
    {
        public string serialNumber { get; set; }
        public string transId { get; set; }
    }

    public class GetTransactionRequest
    {
        public string serialNumber { get; set; }
        public string transId { get; set; }
        public string paymentMedia { get; set; }
    }

    public class PaymentRequest
    {
        public string serialNumber { get; set; }
        public string amount { get; set; }
        public string transId { get; set; }
        public string surcharge { get; set; }
        public string paymentMedia { get; set; }
        public bool audio { get; set; }
        public string merchant { get; set; }
    }

    public class PrintRequest
    {
        public string serialNumber { get; set; }
        public string printData { get; set; }
    }
}

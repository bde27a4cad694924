/*
 * Shapes of CloudLink replies: Response holds the status text and, once finished, the transaction
 * data; TerminalDataResponse wraps a Response for terminal polls and flags an error message or the
 * 408 code; ErrorResponse holds the text of a rejected call.
 */
namespace WelraRix.Eftpos.PayXCloudLink.Models.PayX
{
    public class Response
    {
        public string ErrMessage { get; set; }
        public string StatusText { get; set; }
        public int StatusCode { get; set; }
        public TransactionData Transaction { get; set; }

        public class TransactionData
        {
            public string Success { get; set; }
            public string ResponseText { get; set; }
            public string lszCardLogo { get; set; }
            public string lszSTAN { get; set; }
            public string ReceiptData { get; set; }
        }
    }

    public class TerminalDataResponse
    {
        //The status code the service gives when the terminal did not answer.
        private const int Unresponsive_StatusCode = 408;

        public string status { get; set; }
        public TerminalData data { get; set; }

        /// <summary>
        /// Both flags give false when data or its Response is null, so a reply without data counts
        /// as neither an error nor unresponsive.
        /// </summary>
        public bool HasError => !string.IsNullOrEmpty(data?.Response?.ErrMessage);
        public bool IsUnresponsiveStatusCode => data?.Response?.StatusCode == Unresponsive_StatusCode;

        /// <summary>
        /// Replaces data outright, so any SessionId from an earlier reply is dropped and only the
        /// error remains.
        /// </summary>
        public void SetErrMessage(string errMessage)
        {
            SetResponseForQueryTransaction(new Response { ErrMessage = errMessage });
        }

        public void SetResponseForQueryTransaction(Response response)
        {
            data = new TerminalData { Response = response };
        }

        public class TerminalData
        {
            public string SessionId { get; set; }
            public Response Response { get; set; }
        }
    }

    public class ErrorResponse
    {
        public string error { get; set; }
    }
}

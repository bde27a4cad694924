/*
 * Talks to a PayX CloudLink terminal service through JSON POST requests, built from the settings
 * passed to the constructor. Payments, refunds, print jobs and status queries all go through
 * ExecutePostRequest and then Execute. ExecutePostRequest adds an x-api-key header, made by
 * encrypting the API key under a key derived from the current UTC minute. Execute posts to the
 * base URL plus a function name and turns any failure into an IbisResponse that carries an error.
 * After Purchase or Refund, a caller runs WaitForSuccess, which polls for the transaction by
 * reference until it succeeds, fails, is cancelled or times out. Logs, status text and receipts
 * leave the class only through its three events.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using HtmlAgilityPack;
using WelraRix.Eftpos.Base;
using WelraRix.Eftpos.PayXCloudLink.Extensions;
using WelraRix.Eftpos.PayXCloudLink.Models;
using WelraRix.Eftpos.PayXCloudLink.Models.PayX;
using Newtonsoft.Json;
using RestSharp;
using PayX = WelraRix.Eftpos.PayXCloudLink.Models.PayX;

namespace WelraRix.Eftpos.PayXCloudLink
{
    /// <summary>
    /// Each request builds its own REST client, so no connection is kept between calls; the only
    /// shared state is the settings the constructor copies in.
    /// </summary>
    internal class PayXCloudLinkApi
    {
        private string BaseUrl { get; set; }
        private string TillName { get; set; }
        private string IbisSystemCode { get; set; }
        private string ApiKey { get; set; }
        private string UniqueTerminalId { get; set; }
        private string PaymentMediaCode { get; set; }
        /// <summary>
        /// Seconds after which WaitForSuccess stops polling, counted from the start of polling; it
        /// applies only once the call's UseTimeout flag is on.
        /// </summary>
        private int MaxWaitPollSeconds { get; set; }
        private int PollIntervalMs { get; set; }
        private string MerchantId { get; set; }

        /// <summary>
        /// When true, receipts pass through as raw HTML, and the flag is sent with every receipt
        /// event and with the final response.
        /// </summary>
        private bool PrintOnTerminal { get; set; }

        public event EventHandler<PayXCloudLinkController.TextEventArgs> LogEvent;
        public event EventHandler<PayXCloudLinkController.TextEventArgs> StatusUpdateEvent;
        public event EventHandler<PayXCloudLinkController.PrintReceiptEventArgs> PrintReceiptEvent;

        #region EventRaisers

        /// <summary>
        /// Sends the PrintOnTerminal setting along with the text, so a handler can tell whether the
        /// receipt is HTML for the terminal or extracted plain text.
        /// </summary>
        protected virtual void OnPrintReceipt(string receiptText, bool isRecovery)
        {
            var args = new PayXCloudLinkController.PrintReceiptEventArgs(receiptText, PrintOnTerminal,isRecovery);
            PrintReceiptEvent?.Invoke(this, args);
        }

        protected virtual void OnLog(string text, bool isRecovery)
        {
            var args = new PayXCloudLinkController.TextEventArgs(text,"",isRecovery);
            LogEvent?.Invoke(this, args);
        }

        /// <summary>
        /// Maps the status arguments onto the shared text event args: IbisText becomes the first
        /// text and PayXText the second.
        /// </summary>
        protected virtual void OnStatusUpdate(CheckStatusArgs args)
        {
            var textArgs = new PayXCloudLinkController.TextEventArgs(args.IbisText, args.PayXText, args.IsRecovery);
            StatusUpdateEvent?.Invoke(this, textArgs);
        }

        #endregion

        #region Contructors

        /// <summary>
        /// Copies the settings without checking them; Initialise does the checking and should be
        /// called before any request.
        /// </summary>
        public PayXCloudLinkApi(string baseUrl, EftposControllerBase.SettingsObj settings)
        {
            BaseUrl = baseUrl;
            TillName = settings.TillName;
            ApiKey = settings.ApiKey;
            UniqueTerminalId = settings.TerminalId;
            PaymentMediaCode = settings.PaymentMedia;
            MaxWaitPollSeconds = settings.MaxWaitPollSeconds;
            PollIntervalMs = settings.PollIntervalMs;
            MerchantId = settings.MerchantId;
            PrintOnTerminal = settings.PrintOnTerminal;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Amounts are multiplied by 100 before formatting, so they go out as whole cents with no
        /// decimal point, e.g. 12.34 becomes "1234".
        /// </summary>
        private const string Format_Money = "F0";

        /// <summary>
        /// On failure it returns null with the message in errorMsg. On success it returns the raw
        /// response and sets errorMsg to null. A thrown exception becomes an "Unexpected error"
        /// message.
        /// </summary>
        private IbisResponse DoLogin(bool isRecovery,out string errorMsg)
        {
            try
            {
                var request = new PayX.LoginRequest
                {
                    serialNumber = UniqueTerminalId,
                    merchant = MerchantId
                };


                var response = ExecutePostRequest(request, "login",isRecovery);
                if (response.HasError)
                {
                    errorMsg = response.ErrorMsg;
                    return null;
                }

                errorMsg = null;
                return response;
            }
            catch (Exception ex)
            {
                errorMsg = "Unexpected error :" + ex.GetBaseException().Message;
                return null;
            }
        }

        /// <summary>
        /// Same shape as DoLogin, sending the same serial-number and merchant body to the
        /// merchantList function.
        /// </summary>
        private IbisResponse DoMerchantList(bool isRecovery, out string errorMsg)
        {
            try
            {
                var request = new PayX.LoginRequest
                {
                    serialNumber = UniqueTerminalId,
                    merchant = MerchantId
                };


                var response = ExecutePostRequest(request, "merchantList", isRecovery);
                if (response.HasError)
                {
                    errorMsg = response.ErrorMsg;
                    return null;
                }

                errorMsg = null;
                return response;
            }
            catch (Exception ex)
            {
                errorMsg = "Unexpected error :" + ex.GetBaseException().Message;
                return null;
            }
        }
        /// <summary>
        /// Errors come back inside a TerminalDataResponse through SetErrMessage rather than as
        /// exceptions, so the polling loop can read them through HasError like any other reply.
        /// </summary>
        private PayX.TerminalDataResponse GetTerminalData(string txnRef, bool isRecovery)
        {
            try
            {
                var request = new PayX.TerminalDataRequest
                {
                    serialNumber = UniqueTerminalId,
                    transId = txnRef
                };


                var response = ExecutePostRequest(request, "getTerminalData",isRecovery);
                if (response.HasError)
                {
                    var errorResponse = new PayX.TerminalDataResponse();
                    errorResponse.SetErrMessage(response.ErrorMsg);
                    return errorResponse;
                }

                return JsonConvert.DeserializeObject<PayX.TerminalDataResponse>(response.RawJsonResponse);
            }
            catch (Exception ex)
            {
                var response = new PayX.TerminalDataResponse();
                response.SetErrMessage("Unexpected error :" + ex.GetBaseException().Message);
                return response;
            }
        }

        /// <summary>
        /// Unlike GetTerminalData, this request also sends the payment media code. Failures are
        /// returned as a Response whose ErrMessage holds the text.
        /// </summary>
        private PayX.Response QueryTransaction(string txnRef, bool isRecovery)
        {
            try
            {
                var request = new PayX.GetTransactionRequest
                {
                    serialNumber = UniqueTerminalId,
                    transId = txnRef,
                    paymentMedia = PaymentMediaCode
                };

                var ibisResponse = ExecutePostRequest(request, "querytransaction", isRecovery);
                if (ibisResponse.HasError)
                {
                    return new PayX.Response{ErrMessage = ibisResponse.ErrorMsg};
                }

                return JsonConvert.DeserializeObject<PayX.Response>(ibisResponse.RawJsonResponse);
            }
            catch (Exception ex)
            {
                return new PayX.Response{ErrMessage = "Unexpected error :" + ex.GetBaseException().Message};
            }
        }

        /// <summary>
        /// The amount is sent in cents with no surcharge. Transport and HTTP failures already come
        /// back as error responses from Execute, and any exception thrown here becomes an error
        /// response coded 500.
        /// </summary>
        public IbisResponse Refund(decimal refundAmount, string txnRef, int ibisSaleId)
        {
            try
            {
                var request = new PayX.PaymentRequest
                {
                    serialNumber = UniqueTerminalId,
                    amount = (refundAmount * 100).ToString(Format_Money),
                    transId = txnRef,
                    paymentMedia = PaymentMediaCode,
                    audio = false,
                    merchant = MerchantId
                };


                return ExecutePostRequest(request, "refund", false);
            }
            catch (Exception ex)
            {
                return CreateErrorResponse(ex, System.Net.HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// The surcharge is converted to cents the same way as the amount. The result holds only
        /// the raw reply to the payment post; the outcome fields are filled later by
        /// WaitForSuccess.
        /// </summary>
        public IbisResponse Purchase(decimal purchaseAmount, decimal cashoutAmount, decimal surchargeAmount,
            string txnRef, int ibisSaleId)
        {
            try
            {
                var request = new PayX.PaymentRequest
                {
                    serialNumber = UniqueTerminalId,
                    amount = (purchaseAmount * 100).ToString(Format_Money),
                    transId = txnRef,
                    surcharge = (surchargeAmount * 100).ToString(Format_Money),
                    paymentMedia = PaymentMediaCode,
                    audio = false,
                    merchant = MerchantId
                };


                return ExecutePostRequest(request, "payment", false);
            }
            catch (Exception ex)
            {
                return CreateErrorResponse(ex, System.Net.HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Sends the given print data unchanged to the print function, with the terminal's serial
        /// number; an exception becomes an error response coded 500.
        /// </summary>
        public IbisResponse Print(string printData,bool isRecovery)
        {
            try
            {
                var request = new PayX.PrintRequest
                {
                    serialNumber = UniqueTerminalId,
                    printData = printData
                };


                var response = ExecutePostRequest(request, "print",isRecovery);
                return response;
            }
            catch (Exception ex)
            {
                return CreateErrorResponse(ex, System.Net.HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Collects every problem found instead of stopping at the first. The URL format is checked
        /// only when the URL is not blank. A value of zero for either polling setting counts as not
        /// specified. Returns true with an empty errorMsg when nothing is wrong.
        /// </summary>
        public bool Initialise(out string errorMsg)
        {
            try
            {
                var validationMsgs = new StringBuilder();

                if (string.IsNullOrWhiteSpace(BaseUrl))
                {
                    validationMsgs.AppendLine("The url for the PayX CloudLink api has not been specified.");
                }
                else if (!IsValidBaseUrl())
                {
                    validationMsgs.AppendLine(
                        $"The url for PayX CloudLink ({BaseUrl}) appears to be invalid.");
                }

                if (string.IsNullOrWhiteSpace(ApiKey))
                {
                    validationMsgs.AppendLine("The key for the PayX CloudLink api has not been specified.");
                }

                if (string.IsNullOrWhiteSpace(UniqueTerminalId))
                {
                    validationMsgs.AppendLine(
                        "The serial number for the terminal that is being used has not been specified.");
                }
                if (string.IsNullOrWhiteSpace(PaymentMediaCode)){

                    validationMsgs.AppendLine(
                        "The payment media code for the terminal that is being used has not been specified.");

                }
                if (string.IsNullOrWhiteSpace(MerchantId))
                {

                    validationMsgs.AppendLine(
                        "The Merchant Id for the terminal that is being used has not been specified.");

                }

                if (MaxWaitPollSeconds == 0)
                {
                    validationMsgs.AppendLine("The maximum number of seconds to wait for a response has not been specified.");
                }
                if (PollIntervalMs == 0)
                {
                    validationMsgs.AppendLine("The number of milliseconds between each poll to check the response has not been specified.");
                }
                if (validationMsgs.Length > 0)
                {
                    // The heading is put in front only when at least one issue was found, so
                    // errorMsg starts with it and lists one issue per line.
                    validationMsgs.Insert(0,
                        "The following issues were found with the settings:" + Environment.NewLine);
                    errorMsg = validationMsgs.ToString();
                    return false;
                }

                errorMsg = "";

                return true;
            }
            catch (Exception ex)
            {
                errorMsg = "An unexpected error occurred when initialising:" + Environment.NewLine +
                           ex.GetBaseException().Message;
                return false;
            }
        }

        /// <summary>
        /// Adds the running assembly's version number after a fixed prefix.
        /// </summary>
        public string VersionInfo => "IBIS-PAYX-" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

        #endregion

        #region Private Methods

        /// <summary>
        /// Accepts only absolute URIs with an http or https scheme, so a relative path or any other
        /// scheme fails.
        /// </summary>
        public bool IsValidBaseUrl()
        {
            return Uri.TryCreate(BaseUrl, UriKind.Absolute, out var result) &&
                   (result.Scheme == Uri.UriSchemeHttp ||
                    result.Scheme == Uri.UriSchemeHttps);
        }

        public enum eDuplicateReceiptText
        {
            NoDuplicateText = 0,
            DuplicateReceiptText = 1
        }

        public enum eReceiptType
        {
            NotSet = 0,
            MerchantCopyWithSig = 1,
            CustomerCopy = 2,
            MerchantCopy = 3
        }

        /// <summary>
        /// Polls once per PollIntervalMs. It ends when it sees a non-blank success value, when the
        /// terminal is reported unresponsive, when the worker is cancelled, or when the timeout is
        /// on and MaxWaitPollSeconds has passed. A single response object is reused across passes
        /// and returned at the end. Until an error or a session mismatch switches
        /// argument.UseTimeout on, it keeps polling with no time limit.
        /// </summary>
        public IbisResponse WaitForSuccess(BackgroundWorker bw, CheckStatusArgs argument)
        {
            var stopWatch = Stopwatch.StartNew();
            var loop = true;
            var loopCheck = 0;
            var response = new IbisResponse {IbisTxnRef = argument.IbisTxnRef};

            // The first poll happens only after one full interval, and the stopwatch is already
            // running, so that wait counts toward the maximum.
            Thread.Sleep(PollIntervalMs);

            while (loop)
            {
                // Cancellation is checked once per pass, at the top. The cancelled response is a
                // new object, without the transaction reference or an outcome.
                if (bw != null && bw.CancellationPending)
                    return new IbisResponse {Cancelled = true};

                PayX.TerminalDataResponse terminalDataResponse;
                // A QueryTransaction result is wrapped in a TerminalDataResponse, so the rest of
                // the pass reads a single shape whichever call was made.
                if (argument.RunQueryTransaction)
                {
                    OnLog("In polling loop.Calling QueryTransaction",argument.IsRecovery);
                    var queryTransactionResponse = QueryTransaction(argument.IbisTxnRef,argument.IsRecovery);
                    terminalDataResponse = new PayX.TerminalDataResponse();
                    terminalDataResponse.SetResponseForQueryTransaction(queryTransactionResponse);
                }
                else
                {
                    OnLog("In polling loop.Calling GetTerminalData",argument.IsRecovery);
                    terminalDataResponse = GetTerminalData(argument.IbisTxnRef,argument.IsRecovery);
                }

                response.IsRecovery = argument.IsRecovery;
                OnLog(JsonConvert.SerializeObject(terminalDataResponse),argument.IsRecovery);

                var responseText = terminalDataResponse?.data?.Response?.Transaction?.ResponseText;
                var statusText = terminalDataResponse?.data?.Response?.StatusText;
                var success = terminalDataResponse?.data?.Response?.Transaction?.Success;
                // With no status and no transaction text, only the error message (or an empty
                // string) is shown; otherwise the status and response text are combined.
                if (terminalDataResponse.status == null && responseText == null)
                {
                    response.TransactionResponse = terminalDataResponse?.data?.Response?.ErrMessage ?? "";
                }
                else
                {
                    response.TransactionResponse = "Status: " + terminalDataResponse.status + " " + responseText;
                }

                var dataSessionId = terminalDataResponse?.data?.SessionId;

                // Only the GetTerminalData path is checked for a session id match, because that
                // call returns whatever the terminal currently holds.
                if (!argument.RunQueryTransaction && dataSessionId != argument.IbisTxnRef)
                {
                    //The terminal still holds another transaction: its outcome is not this one's.
                    success = null;
                    OnLog("Transactionfound (" + dataSessionId + ") does not match the transaction we are looking for " + argument.IbisTxnRef, argument.IsRecovery);
                    ShowStatus(response, $"Trying to retrieve transaction: {argument.IbisTxnRef}. Currently not found.");
                    OnLog("Setting timeout on and continuing to call in loop.",argument.IsRecovery);
                    // This sets the flag on the caller's argument object, so the timeout stays on
                    // for every later pass and the caller can see the change.
                    argument.UseTimeout = true;
                }

                // A blank success value means no outcome yet. The pass only updates the status and
                // then falls through to the timeout check and the sleep.
                if (string.IsNullOrWhiteSpace(success))
                {
                    if (terminalDataResponse.HasError)
                    {
                        response.TransactionResponse =
                            $"Current Response : {terminalDataResponse?.data?.Response?.ErrMessage} {responseText} {statusText} (StatusCode:{terminalDataResponse?.data?.Response?.StatusCode})";
                        // An unresponsive terminal ends polling at once. This skips the
                        // Indeterminate assignment below, so the outcome keeps whatever value it
                        // had from an earlier pass or its default.
                        if (terminalDataResponse.IsUnresponsiveStatusCode)
                        {
                            response.TransactionResponse +=
                                Environment.NewLine + Environment.NewLine +
                                "Please contact your eftpos provider as the terminal has become unresponsive.";
                           loop = false;
                            break;
                        }

                        loop = true;
                        argument.UseTimeout = true;
                    }
                    else
                    {
                        loop = true;
                    }

                    //Still waiting
                    response.TransactionOutcome = IbisResponse.eTransactionOutcome.Indeterminate;
                    ShowStatus(response);
                }
                else
                {
                    
                    // Only a value that converts to integer 1 counts as success; any other
                    // non-blank value is a failure, and the response text is copied into ErrorMsg
                    // after a newline.
                    if (success._Int() == 1)
                        response.TransactionOutcome = IbisResponse.eTransactionOutcome.TransactionSuccess;
                    else
                    {
                        response.TransactionOutcome = IbisResponse.eTransactionOutcome.TransactionFailure;
                        response.ErrorMsg = Environment.NewLine + " " + response.TransactionResponse;
                    }
                    response.CardName = terminalDataResponse?.data?.Response?.Transaction
                        ?.lszCardLogo
                        ._Trim();

                    // The provider reference is the STAN with "TRAN " in front, e.g. a STAN of
                    // 000123 gives "TRAN 000123".
                    response.ProviderTxnRef = "TRAN " + terminalDataResponse?.data?.Response?.Transaction?.lszSTAN;
                    response.ReceiptText = ExtractReceiptText(terminalDataResponse?.data?.Response?.Transaction
                        ?.ReceiptData);
                    // The receipt event is raised inside the loop, before the response is
                    // returned, so a handler gets the receipt before the caller sees the outcome.
                    OnPrintReceipt(response.ReceiptText, argument.IsRecovery);
                    response.PrintOnTerminal = PrintOnTerminal;
                    OnLog($"Response is Complete.Elapsed ms:{stopWatch.Elapsed.TotalMilliseconds}",argument.IsRecovery);
                    ShowStatus(response);
                    break;
                }


                // Only an elapsed time strictly greater than the maximum stops the loop. With a
                // maximum of 60 seconds, a pass ending at 60.5 seconds stops it and leaves the
                // outcome Indeterminate.
                if (loop && argument.UseTimeout)
                {
                    //PayX Api sometimes doesn't pick up straight away when a new transaction has been requested.
                    //so we stop retrying after the maximum wait time.
                    if (stopWatch.Elapsed.TotalSeconds > MaxWaitPollSeconds)
                    {
                        ShowStatus(response);
                        OnLog($"Max Wait on polling of {MaxWaitPollSeconds} seconds reached.Stopping trying to retrieve the outcome",argument.IsRecovery);
                        loop = false;
                        response.TransactionOutcome = IbisResponse.eTransactionOutcome.Indeterminate;
                    }
                }

                if (loop)
                {
                    if (argument.UseTimeout)
                    {
                        // The countdown is rounded down to whole seconds and held at zero, so it
                        // never shows a negative number during the pass just before the loop
                        // stops.
                        var remainingSeconds = MaxWaitPollSeconds - (int) stopWatch.Elapsed.TotalSeconds;
                        if (remainingSeconds < 0)
                            remainingSeconds = 0;
                        var waitMsg =
                            $"The transaction is still in progress with an unknown outcome" + Environment.NewLine +
                             $"Transaction outcome check will stop in {remainingSeconds} seconds.";
                        ShowStatus(response, waitMsg);
                    }
                    else
                    {
                        // The dot counter runs 1 to 10 and then wraps to 0, so the waiting message
                        // grows by one dot per pass and then starts again.
                        loopCheck++;
                        if (loopCheck > 10)
                            loopCheck = 0;
                        var waitMsg = "The transaction is still in progress with an unknown outcome." +
                                      new string('.', loopCheck);
                        response.TransactionResponse =
                            "Status: " + terminalDataResponse.status + " " + responseText + " " + statusText + " " +
                            Environment.NewLine;
                        ShowStatus(response, waitMsg);
                    }

                    OnLog($"In polling loop.Outcome still pending.Sleeping thread for {PollIntervalMs} ms.",argument.IsRecovery);
                    //Wait a bit and do another check
                    Thread.Sleep(PollIntervalMs);
                }
            }

            // A timeout or an unresponsive-terminal stop also returns here, with the last message
            // in TransactionResponse.
            return response;
        }

        /// <summary>
        /// Sends the response's current text as the PayX part and the optional extra message as the
        /// Ibis part, keeping the recovery flag of the response.
        /// </summary>
        private void ShowStatus(IbisResponse response, string extraMsg = null)
        {
            var args = new CheckStatusArgs
            {
                IbisText = extraMsg,
                PayXText = response.TransactionResponse,
                IsRecovery = response.IsRecovery
            };
            OnStatusUpdate(args);
        }


        /// <summary>
        /// Uses only the innermost exception's message and adds a newline; ErrorMsg being set is
        /// what callers test through HasError.
        /// </summary>
        private IbisResponse CreateErrorResponse(Exception ex, HttpStatusCode statusCode)
        {
            return new IbisResponse
            {
                ErrorMsg = ex.GetBaseException().Message + Environment.NewLine, StatusCode = statusCode
            };
        }

        /// <summary>
        /// A new header is made for every request, because the encrypted key depends on the current
        /// minute and a header from an earlier minute would differ.
        /// </summary>
        private IbisResponse ExecutePostRequest(object request, string function, bool isRecovery)
        {
            //Create the request.
            var restRequest = new RestRequest(Method.POST) {RequestFormat = DataFormat.Json};
            restRequest.AddHeader("x-api-key", EncryptApiKey());
            restRequest.AddJsonBody(request);

            OnLog("Executing Request:" + function,isRecovery);
            OnLog(JsonConvert.SerializeObject(request),isRecovery);
            //execute request
            return Execute(restRequest, function,isRecovery);
        }

        private IbisResponse Execute(RestRequest request, string function, bool isRecovery)
        {
           
            // Trailing slashes are trimmed and exactly one is added before combining; without it,
            // Uri combining would replace the last path segment. For example, a base ending in
            // "/api" yields ".../api/login".
            var baseUri = new Uri(new Uri(BaseUrl.TrimEnd('/') + "/"), function);
            var client = new RestClient
            {
                BaseUrl = baseUri,
                FailOnDeserializationError = true
            };
            OnLog($"Calling {baseUri}",isRecovery);
            var response = client.Execute(request);
            // A success is not parsed here; callers deserialize RawJsonResponse into the model
            // they expect.
            if (response.IsSuccessful)
            {
                var result = new IbisResponse();
                result.RawJsonResponse = response.Content;
                result.StatusCode = response.StatusCode;
                OnLog($"StatusCode:{response.StatusCode} Raw Response :{response.Content}",isRecovery);
                return result;
            }

            // A body that deserializes to null, such as an empty one, is reported as no response
            // received, with RestSharp's error message; otherwise the service's error text and
            // HTTP status are reported.
            var errorResponse = JsonConvert.DeserializeObject<ErrorResponse>(response.Content);
            var msg = errorResponse == null
                ? $"A response from PayX was not received.{Environment.NewLine}Uri:{baseUri}{Environment.NewLine}Error:{response.ErrorMessage}"
                : $"The response from PayX was not successful.{Environment.NewLine}Uri:{baseUri}{Environment.NewLine}Error:{errorResponse.error}.StatusCode :{response.StatusCode}({response.StatusDescription})";

            return CreateErrorResponse(new Exception(msg), response.StatusCode);
        }

        /// <summary>
        /// The AES key and IV are both built from the current UTC time down to the minute, so the
        /// header only decrypts with a key derived from the same minute.
        /// </summary>
        private string EncryptApiKey()
        {
            var now = DateTime.UtcNow;
            var dateNow = $"{now:yyyy-MM-dd}-{now.Hour:D2}-{now.Minute:D2}";
            OnLog("In EncryptApiKey.Key length : " + (ApiKey?.Length ?? 0),false);
            // The formatted time string is 16 characters long, so the key is padded with '0' to 32
            // bytes for a 256-bit AES key, while the IV string is already 16 bytes and stays as it
            // is.
            var keyString = dateNow.PadRight(32, '0');
            var ivString = dateNow.PadRight(16, '0');
            var key = Encoding.UTF8.GetBytes(keyString);
            var iv = Encoding.UTF8.GetBytes(ivString);
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                // The plain API key is encrypted in a single TransformFinalBlock call with PKCS7
                // padding and sent as Base64; Initialise rejects a blank key beforehand.
                var bytesToBeEncrypted = Encoding.UTF8.GetBytes(ApiKey);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(bytesToBeEncrypted, 0,
                    bytesToBeEncrypted.Length));
            }
        }

        /// <summary>
        /// Returns "" for null input and the HTML unchanged when printing on the terminal.
        /// Otherwise it takes the text of each div inside a table cell and lays the texts out as
        /// tab-separated pairs.
        /// </summary>
        private string ExtractReceiptText(string htmlReceipt)
        {
            var sb = new StringBuilder();
            if (htmlReceipt == null)
                return "";
            if (PrintOnTerminal)
                return htmlReceipt;

            var document = new HtmlDocument();
            document.LoadHtml(htmlReceipt);
            var itemCount = 0;
            var nodes = document.DocumentNode.SelectNodes("//tr/td//div") ?? Enumerable.Empty<HtmlNode>();
            foreach (var node in nodes)
            {
                ++itemCount;
                var text = HtmlEntity.DeEntitize(node.InnerText).Trim();
                sb.Append(text).Append("\t");
                // A line ends after every second item, or after any item containing a dashed
                // separator, so a label and its value share a line, e.g. "TOTAL", "$10.00" gives
                // "TOTAL\t$10.00\t" and then a newline.
                if (itemCount % 2 == 0 || text.Contains("-------"))
                    sb.AppendLine();
            }

            // A second decode pass runs over the whole text, after each item has already had
            // DeEntitize applied.
            return WebUtility.HtmlDecode(sb.ToString());
        }

        #endregion
    }
}

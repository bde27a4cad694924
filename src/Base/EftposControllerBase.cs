/*
 * Holds SettingsObj, the terminal, merchant and polling settings each controller is built with;
 * the example fills it from settings.json and the tests from ValidSettings.
 */
namespace WelraRix.Eftpos.Base
{
    public abstract class EftposControllerBase
    {
        public class SettingsObj
        {
            public string TillName { get; set; }
            public string ApiKey { get; set; }
            public string TerminalId { get; set; }
            public string PaymentMedia { get; set; }
            public string MerchantId { get; set; }
            public int MaxWaitPollSeconds { get; set; }
            public int PollIntervalMs { get; set; }
            public bool PrintOnTerminal { get; set; }
        }
    }
}

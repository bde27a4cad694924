// Example host: does the point of sale's part, so that each job can be run by hand against the stand-in in stubs/.
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using Newtonsoft.Json.Linq;
using WelraRix.Eftpos.Base;

namespace WelraRix.Eftpos.PayXCloudLink.Example
{
    public static class Program
    {
        private const string Usage =
            "usage: [--settings FILE] purchase AMOUNT TXNREF [SURCHARGE] | refund AMOUNT TXNREF | recover TXNREF | print TEXT";

        public static int Main(string[] args)
        {
            // The settings file defaults to settings.json beside the executable; --settings FILE
            // overrides it only as the first two arguments, which are then dropped so the command
            // name is back at args[0].
            var settingsFile = Path.Combine(AppContext.BaseDirectory, "settings.json");
            if (args.Length > 1 && args[0] == "--settings")
            {
                settingsFile = args[1];
                args = args[2..];
            }

            // Every command needs at least one argument after its name; purchase and refund need a
            // second, checked by the when guards below, so too few arguments there also end in the
            // usage text.
            if (args.Length < 2)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            // BaseUrl is read on its own and the same object is then mapped onto SettingsObj by
            // property name, so one file holds both.
            var json = JObject.Parse(File.ReadAllText(settingsFile));
            var controller = new PayXCloudLinkController((string) json["BaseUrl"],
                json.ToObject<EftposControllerBase.SettingsObj>());
            controller.LogEvent += (sender, e) => Console.Error.WriteLine(e.Text);
            // Trim drops the separating space when either text is empty or null, since null
            // interpolates as nothing.
            controller.StatusUpdateEvent += (sender, e) => Console.WriteLine($"{e.PayXText} {e.Text}".Trim());
            controller.PrintReceiptEvent += (sender, e) =>
            {
                if (e.PrintOnTerminal)
                    controller.Print(e.ReceiptText, e.IsRecovery);
                else
                    Console.WriteLine("Receipt:" + Environment.NewLine + e.ReceiptText);
            };

            Console.WriteLine(controller.VersionInfo);
            if (!controller.Initialise(out var errorMsg))
            {
                Console.WriteLine(errorMsg);
                return 1;
            }

            var bw = new BackgroundWorker {WorkerSupportsCancellation = true};
            // The worker is never run; it only carries the cancel request. Setting e.Cancel keeps
            // the process alive after Ctrl+C, so the wait can end and its Cancelled result still
            // be printed.
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                bw.CancelAsync();
            };

            IbisResponse response;
            switch (args[0])
            {
                case "purchase" when args.Length > 2:
                    // Surcharge is optional and defaults to 0; cash-out and the sale id are always
                    // 0 here.
                    var surcharge = args.Length > 3 ? Amount(args[3]) : 0m;
                    response = controller.Purchase(Amount(args[1]), 0m, surcharge, args[2], 0, bw);
                    break;
                case "refund" when args.Length > 2:
                    response = controller.Refund(Amount(args[1]), args[2], 0, bw);
                    break;
                case "recover":
                    response = controller.RecoverTransaction(args[1], bw);
                    break;
                case "print":
                    response = controller.Print(args[1], false);
                    Console.WriteLine(response.HasError ? $"Error: {response.ErrorMsg.Trim()}" : "Printed.");
                    return 0;
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }

            Console.WriteLine(response.Cancelled ? "Cancelled." : $"Outcome: {response.TransactionOutcome}");
            Console.WriteLine($"Response: {response.TransactionResponse}");
            Console.WriteLine($"Card: {response.CardName}");
            Console.WriteLine($"Provider reference: {response.ProviderTxnRef}");
            if (response.HasError)
                Console.WriteLine($"Error: {response.ErrorMsg.Trim()}");
            return 0;
        }

        /// <summary>
        /// Invariant culture makes 10.50 parse the same under any locale; text that is not a number
        /// throws FormatException.
        /// </summary>
        private static decimal Amount(string text) => decimal.Parse(text, CultureInfo.InvariantCulture);
    }
}

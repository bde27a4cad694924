// Stand-in for the PayX CloudLink cloud service and one EFTPOS terminal, so that the library can be run and
// tested here. It answers only the calls the library makes, holds its transactions in memory and writes
// one line to its output for each request it answers. Not the real service: no card is read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PayXCloudLink.StandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: dotnet run --project stubs/PayXCloudLink -- URL APIKEY SERIAL");
                return 2;
            }

            using (var standIn = new CloudLinkStandIn(args[0], args[1], args[2], Console.Out))
            {
                standIn.Start();
                Console.WriteLine($"PayX CloudLink stand-in listening on {args[0]} for terminal {args[2]}");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }

    public class CloudLinkStandIn : IDisposable
    {
        //The stand-in card's limit, in cents: a larger total is declined.
        private const long Card_Limit_Cents = 100000;

        private class Txn
        {
            public string Type;
            public long Amount;
            public long Surcharge;
            public int Stan;
            public int Polls;
        }

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _apiKey;
        private readonly string _serial;
        private readonly TextWriter _output;
        private readonly Dictionary<string, Txn> _txns = new Dictionary<string, Txn>();
        private readonly Dictionary<string, string> _sessions = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _pending = new Dictionary<string, string>();
        private int _lastStan;

        public CloudLinkStandIn(string url, string apiKey, string serial, TextWriter output)
        {
            if (!new Uri(url).IsLoopback)
                throw new ArgumentException("The stand-in listens on a loopback URL only: " + url);
            _listener.Prefixes.Add(url);
            _apiKey = apiKey;
            _serial = serial;
            _output = output;
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Listen) {IsBackground = true}.Start();
        }

        public void Dispose() => _listener.Close();

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException) { return; }
                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var function = context.Request.Url.AbsolutePath.Trim('/');
            var statusCode = 200;
            object reply;
            try
            {
                var body = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
                if (!IsKeyAccepted(context.Request.Headers["x-api-key"]))
                {
                    statusCode = 401;
                    reply = new {error = "The x-api-key is not valid"};
                }
                else
                    reply = Reply(context.Request.HttpMethod + " " + function, body, ref statusCode);
            }
            catch (Exception ex)
            {
                statusCode = 400;
                reply = new {error = "The request could not be read: " + ex.Message};
            }

            _output.WriteLine($"{context.Request.HttpMethod} /{function} -> {statusCode}");
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private object Reply(string call, JObject body, ref int statusCode)
        {
            var serial = (string) body["serialNumber"];
            var transId = (string) body["transId"];
            switch (call)
            {
                case "POST payment":
                case "POST refund":
                    _txns[transId] = new Txn
                    {
                        Type = call == "POST payment" ? "PURCHASE" : "REFUND",
                        Amount = Cents(body["amount"]),
                        Surcharge = Cents(body["surcharge"]),
                        Stan = ++_lastStan
                    };
                    //While the terminal still holds an earlier transaction, it picks up the new one a poll late.
                    (_sessions.ContainsKey(serial) ? _pending : _sessions)[serial] = transId;
                    return new {status = "OK"};
                case "POST getTerminalData":
                    if (serial != _serial)
                        return new {status = "OK", data = new {Response = new {ErrMessage = "Terminal not responding", StatusCode = 408}}};
                    _sessions.TryGetValue(serial, out var sessionId);
                    var response = sessionId == null ? new {StatusText = "READY"} : Poll(_txns[sessionId]);
                    if (_pending.Remove(serial, out var next))
                        _sessions[serial] = next;
                    return new {status = "OK", data = new {SessionId = sessionId, Response = response}};
                case "POST querytransaction":
                    return transId != null && _txns.TryGetValue(transId, out var txn)
                        ? Poll(txn)
                        : new {ErrMessage = "Transaction not found"};
                case "POST print":
                    _output.WriteLine($"[{serial}] {body["printData"]}");
                    return new {status = "OK"};
                default:
                    statusCode = 404;
                    return new {error = "Not found: " + call};
            }
        }

        private static long Cents(JToken amount) => long.Parse((string) amount ?? "0", CultureInfo.InvariantCulture);

        private static string Money(long cents) => (cents / 100m).ToString("F2", CultureInfo.InvariantCulture);

        private static object Poll(Txn txn)
        {
            if (++txn.Polls == 1)
                return new {StatusText = "PRESENT CARD"};

            var total = txn.Amount + txn.Surcharge;
            var result = total > Card_Limit_Cents ? "DECLINED" : "APPROVED";
            var receipt = new StringBuilder("<table>");
            foreach (var row in new[]
                     {
                         new[] {"Type", txn.Type}, new[] {"Amount", Money(txn.Amount)},
                         new[] {"Surcharge", Money(txn.Surcharge)}, new[] {"Total", Money(total)},
                         new[] {"Result", result}
                     })
                receipt.Append($"<tr><td><div>{row[0]}</div></td><td><div>{row[1]}</div></td></tr>");
            return new
            {
                StatusText = "TRANSACTION COMPLETE",
                Transaction = new
                {
                    Success = result == "APPROVED" ? "1" : "0",
                    ResponseText = result,
                    lszCardLogo = "VISA",
                    lszSTAN = txn.Stan.ToString("D6"),
                    ReceiptData = receipt.Append("</table>").ToString()
                }
            };
        }

        //The key is accepted when it is the API key encrypted for the current or the previous UTC minute.
        private bool IsKeyAccepted(string header)
        {
            var now = DateTime.UtcNow;
            return header == EncryptApiKey(now) || header == EncryptApiKey(now.AddMinutes(-1));
        }

        private string EncryptApiKey(DateTime minute)
        {
            var stamp = minute.ToString("yyyy-MM-dd-HH-mm", CultureInfo.InvariantCulture);
            using (var aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(stamp.PadRight(32, '0'));
                var iv = Encoding.UTF8.GetBytes(stamp.PadRight(16, '0'));
                return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(_apiKey), iv));
            }
        }
    }
}

// Stand-in for the Logus loyalty web service: the calls the Logus plug-in makes, over HTTP on this
// machine. It issues tokens for the user in logus.json, finds that file's cards by number, and keeps the
// orders it receives in memory, printing what it receives and stores.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class LogusServer : IDisposable
    {
        private static readonly Regex RefundPath = new Regex("^/api/point-of-sales/([^/]+)/orders/eid/([^/]+)$");

        private readonly HttpListener _listener = new HttpListener();
        private readonly JObject _data;
        private readonly TextWriter _output;
        private readonly ConcurrentDictionary<string, bool> _tokens = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// Stored orders, keyed by "pos_code/external_id".
        /// </summary>
        public ConcurrentDictionary<string, JObject> Orders { get; } = new ConcurrentDictionary<string, JObject>();

        public LogusServer(int port, TextWriter output)
        {
            _data = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logus.json")));
            _output = TextWriter.Synchronized(output);
            // "+" answers whatever the Host header names.
            _listener.Prefixes.Add($"http://+:{port}/");
            _listener.Start();
            Task.Run(Listen);
        }

        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            using (new LogusServer(port, Console.Out))
            {
                Console.WriteLine($"Logus stand-in listening on port {port}; Ctrl+C stops it.");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Handle(context);
                }
                catch (Exception e)
                {
                    Answer(context, 400, new { detail = e.Message });
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            var body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            _output.WriteLine($"{request.HttpMethod} {request.Url}");

            if (request.HttpMethod == "POST" && path == "/api/auth/token")
            {
                var login = JObject.Parse(body);
                if ((string)login["username"] != (string)_data["username"] || (string)login["password"] != (string)_data["password"])
                {
                    Answer(context, 401, new { detail = "No active account found with the given credentials" });
                    return;
                }
                var token = Guid.NewGuid().ToString("N");
                _tokens[token] = true;
                Answer(context, 200, new { access = token, refresh = Guid.NewGuid().ToString("N") });
                return;
            }

            var authorization = request.Headers["Authorization"] ?? string.Empty;
            if (!authorization.StartsWith("Bearer ") || !_tokens.ContainsKey(authorization.Substring(7)))
            {
                Answer(context, 401, new { detail = "Authentication credentials were not provided." });
                return;
            }

            var refund = RefundPath.Match(path);
            if (request.HttpMethod == "GET" && path == "/api/cards")
            {
                var cardNo = request.QueryString["card_no"];
                var cards = _data["cards"].Where(c => cardNo == null || (string)c["card_no"] == cardNo).ToList();
                var limit = int.TryParse(request.QueryString["limit"], out var l) ? l : cards.Count;
                Answer(context, 200, new { count = cards.Count, results = cards.Take(limit) });
            }
            else if (request.HttpMethod == "POST" && path == "/api/orders")
            {
                var order = JObject.Parse(body);
                Store($"{order["pos_code"]}/{order["external_id"]}", order);
                Answer(context, 200, order);
            }
            else if (request.HttpMethod == "POST" && refund.Success)
            {
                var key = $"{refund.Groups[1].Value}/{refund.Groups[2].Value}";
                if (!Orders.ContainsKey(key))
                {
                    Answer(context, 404, new { detail = "Not found." });
                    return;
                }
                var order = JObject.Parse(body);
                Store(key, order);
                Answer(context, 200, order);
            }
            else
            {
                Answer(context, 404, new { detail = "Not found." });
            }
        }

        private void Store(string key, JObject order)
        {
            Orders[key] = order;
            _output.WriteLine($"stored order {key}, status {order["status"]}:\n{order}");
        }

        private static void Answer(HttpListenerContext context, int status, object answer)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}

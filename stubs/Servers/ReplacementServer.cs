// Local replacement for the exchange's public market-data API (and the portal's routes): a small
// HTTP server on 127.0.0.1 that computes every answer from the data files in stubs/data/. It is not
// the exchange; it answers only the endpoints the plug-in calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ideal.Servers
{
    /// <summary>
    /// What a route answers: an HTTP status and a JSON body.
    /// </summary>
    public sealed class ServerAnswer
    {
        public int Status { get; set; }
        public string Json { get; set; }

        public static ServerAnswer Ok(string json)
        {
            return new ServerAnswer { Status = 200, Json = json };
        }
    }

    public sealed class ReplacementServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private Task _loop;

        /// <summary>
        /// Path (without query) → handler. Each group of routes adds itself here from its own file.
        /// </summary>
        public Dictionary<string, Func<HttpListenerRequest, ServerAnswer>> Routes { get; } =
            new Dictionary<string, Func<HttpListenerRequest, ServerAnswer>>(StringComparer.OrdinalIgnoreCase);

        public string DataFolder { get; }
        public int Port { get; }
        public string BaseAddress => "http://127.0.0.1:" + Port + "/";

        /// <summary>
        /// A port of 0 picks a free loopback port.
        /// </summary>
        public ReplacementServer(string dataFolder, int port = 0)
        {
            DataFolder = dataFolder;
            Port = port > 0 ? port : FreePort();
            BinanceRoutes.Register(this);
            PortalRoutes.Register(this);
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Start()
        {
            _listener.Prefixes.Add(BaseAddress);
            _listener.Start();
            _loop = Task.Run(AcceptLoop);
        }

        public void Stop()
        {
            try { _listener.Stop(); } catch { }
            try { _listener.Close(); } catch { }
            try { _loop?.Wait(1000); } catch { }
        }

        private async Task AcceptLoop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch
                {
                    return;
                }
                var _ = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            ServerAnswer answer;
            try
            {
                Func<HttpListenerRequest, ServerAnswer> handler;
                string path = context.Request.Url.AbsolutePath.TrimEnd('/');
                answer = Routes.TryGetValue(path, out handler)
                    ? handler(context.Request)
                    : new ServerAnswer { Status = 404, Json = "{\"code\":-1,\"msg\":\"Not found.\"}" };
            }
            catch (Exception ex)
            {
                answer = new ServerAnswer { Status = 500, Json = Newtonsoft.Json.JsonConvert.SerializeObject(new { code = -1000, msg = ex.Message }) };
            }

            try
            {
                byte[] body = Encoding.UTF8.GetBytes(answer.Json ?? string.Empty);
                context.Response.StatusCode = answer.Status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.OutputStream.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Servers.exe [port] [data folder]. The port defaults to 18080; the data folder to
        /// IDEAL_DATA_DIR, else the nearest stubs/data above the program's folder. Runs until killed.
        /// </summary>
        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 18080;
            string data = args.Length > 1 ? args[1] : FindDataFolder();
            var server = new ReplacementServer(data, port);
            server.Start();
            Console.WriteLine("Replacement server listening on " + server.BaseAddress + " (data: " + data + ")");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private static string FindDataFolder()
        {
            string env = Environment.GetEnvironmentVariable("IDEAL_DATA_DIR");
            if (!string.IsNullOrWhiteSpace(env))
                return env;

            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null)
            {
                string candidate = Path.Combine(dir.FullName, "stubs", "data");
                if (Directory.Exists(candidate))
                    return candidate;
                dir = dir.Parent;
            }
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        }
    }
}

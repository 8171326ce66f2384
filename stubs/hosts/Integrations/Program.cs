// Stand-in for the peers of the fiscal service's integrations (005 Integrations/**). Not the
// product: small working replacements on 127.0.0.1 for
//   - the RKeeper server's XML interface (RKeeperServer.cs), reached through the integration's
//     config.rKeeperUrl, e.g. http://127.0.0.1:<rkeeper port>/rk7api/v0/xmlinterface.xml;
//   - the Belvaza cloud (BelvazaCloud.cs), a WebSocket server reached through the integration's
//     config.integrationUrl, e.g. ws://127.0.0.1:<belvaza port>/subscriptions/.
// MoySklad has no peer here: its caller (the MoySklad till) posts to the integration's own local
// server, and a test plays that caller.
//
//   Integrations [--rkeeper-port <port>] [--rkeeper-user <name> --rkeeper-password <password>]
//                [--belvaza-port <port>] [--belvaza-key <key>] [--data <folder>]
//
// Each server starts only when its port is given. --rkeeper-user makes the RKeeper server demand
// that Basic login (else any or no login is taken). --belvaza-key is the key of the HMAC the
// service puts on its integration messages ("---" when the sender has no password, as MoySklad).
// --data keeps the Belvaza command numbers across restarts (default ./data). The listeners take
// requests for the host 127.0.0.1 only, so the settings name that host (not "localhost").
using System.Globalization;
using System.Net;
using System.Text;

namespace IntegrationsHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int rkeeperPort = 0, belvazaPort = 0;
            string rkeeperUser = null, rkeeperPassword = null, belvazaKey = "---";
            string dataFolder = Path.GetFullPath("data");
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--rkeeper-port": rkeeperPort = int.Parse(value, CultureInfo.InvariantCulture); i++; break;
                    case "--rkeeper-user": rkeeperUser = value; i++; break;
                    case "--rkeeper-password": rkeeperPassword = value; i++; break;
                    case "--belvaza-port": belvazaPort = int.Parse(value, CultureInfo.InvariantCulture); i++; break;
                    case "--belvaza-key": belvazaKey = value; i++; break;
                    case "--data": dataFolder = Path.GetFullPath(value); i++; break;
                    default:
                        Console.Error.WriteLine("usage: Integrations [--rkeeper-port <port>] [--rkeeper-user <name> --rkeeper-password <password>] [--belvaza-port <port>] [--belvaza-key <key>] [--data <folder>]");
                        return 2;
                }
            }

            if (rkeeperPort == 0 && belvazaPort == 0)
            {
                Console.Error.WriteLine("Integrations: give --rkeeper-port and/or --belvaza-port");
                return 2;
            }

            var listeners = new List<HttpListener>();
            if (rkeeperPort != 0)
            {
                var rkeeper = new RKeeperServer(rkeeperUser, rkeeperPassword);
                listeners.Add(Listen(rkeeperPort, "RKeeper", rkeeper.Handle));
                Console.WriteLine($"RKeeper XML interface on http://127.0.0.1:{rkeeperPort}/rk7api/v0/xmlinterface.xml, control on /control/");
            }

            if (belvazaPort != 0)
            {
                var belvaza = new BelvazaCloud(belvazaKey, dataFolder);
                listeners.Add(Listen(belvazaPort, "Belvaza", belvaza.Handle));
                Console.WriteLine($"Belvaza cloud on ws://127.0.0.1:{belvazaPort}/subscriptions/, control on http://127.0.0.1:{belvazaPort}/control/");
            }

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
            stop.Wait();
            foreach (var listener in listeners)
                listener.Stop();
            return 0;
        }

        private static HttpListener Listen(int port, string name, Action<HttpListenerContext> handle)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { break; }
                    ThreadPool.QueueUserWorkItem(_ => handle(context));
                }
            }) { IsBackground = true, Name = name + " listener" }.Start();
            return listener;
        }

        public static string ReadBody(HttpListenerRequest request)
        {
            using var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8);
            return reader.ReadToEnd();
        }

        public static void Reply(HttpListenerContext context, int status, string body, string contentType)
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {context.Request.HttpMethod} {context.Request.Url.PathAndQuery} -> {status}");
            try
            {
                var bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.OutputStream.Close();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
            }
        }
    }
}

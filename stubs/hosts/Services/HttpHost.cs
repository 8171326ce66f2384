// Part of the Services stand-in (see Program.cs): the HTTP listener that each of the HTTP stand-ins
// (backup, receipt upload, sender, updates) runs on its own 127.0.0.1 port, and the reply they give.
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Services
{
    /// <summary>One answer: status, body and its headers.</summary>
    public class Reply
    {
        public int Status { get; set; } = 200;
        public byte[] Body { get; set; } = Array.Empty<byte>();
        public string ContentType { get; set; } = "application/json; charset=utf-8";
        public string ContentEncoding { get; set; }

        public static Reply Json(int status, JToken json)
        {
            return new Reply { Status = status, Body = Encoding.UTF8.GetBytes(json.ToString(Formatting.None)) };
        }

        /// <summary>The error shape the service reads: a non-zero status and its errorMessage.</summary>
        public static Reply Error(int status, string message)
        {
            return Json(status, new JObject { ["status"] = 1, ["errorMessage"] = message });
        }
    }

    /// <summary>A request the stand-in refuses, with the HTTP status to answer.</summary>
    public class ServiceException : Exception
    {
        public int Status { get; }

        public ServiceException(int status, string message) : base(message)
        {
            Status = status;
        }
    }

    public class HttpHost : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string name;
        private readonly Func<HttpListenerRequest, byte[], Reply> handler;

        public HttpHost(string name, int port, Func<HttpListenerRequest, byte[], Reply> handler)
        {
            this.name = name;
            this.handler = handler;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            Console.WriteLine($"{name} listening on http://127.0.0.1:{port}/");
            new Thread(Loop) { IsBackground = true, Name = name }.Start();
        }

        private void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { break; }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            Reply reply;
            try
            {
                byte[] body;
                using (var memory = new MemoryStream())
                {
                    request.InputStream.CopyTo(memory);
                    body = memory.ToArray();
                }
                reply = handler(request, body);
            }
            catch (ServiceException e)
            {
                reply = Reply.Error(e.Status, e.Message);
            }
            catch (JsonException e)
            {
                reply = Reply.Error(400, "Некорректный JSON: " + e.Message);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                reply = Reply.Error(500, e.Message);
            }
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {name} {request.HttpMethod} {request.Url.PathAndQuery} -> {reply.Status}");
            try
            {
                HttpListenerResponse response = context.Response;
                response.StatusCode = reply.Status;
                response.ContentType = reply.ContentType;
                if (reply.ContentEncoding != null)
                    response.AddHeader("Content-Encoding", reply.ContentEncoding);
                response.ContentLength64 = reply.Body.Length;
                response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
                response.Close();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// The "user" of a Basic Authorization header; the whole header value is the credential.
        /// Throws 401 when there is none.
        /// </summary>
        public static string BasicUser(HttpListenerRequest request, out string credential)
        {
            credential = request.Headers["Authorization"];
            if (credential == null || !credential.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                throw new ServiceException(401, "Требуется авторизация (Basic)");
            string decoded;
            try
            {
                decoded = Encoding.UTF8.GetString(Convert.FromBase64String(credential.Substring(6).Trim()));
            }
            catch (FormatException)
            {
                throw new ServiceException(401, "Некорректный заголовок Authorization");
            }
            int colon = decoded.IndexOf(':');
            return colon < 0 ? decoded : decoded.Substring(0, colon);
        }

        public static JObject ParseObject(byte[] body)
        {
            if (body.Length == 0)
                throw new ServiceException(400, "Пустой запрос");
            return JObject.Parse(Encoding.UTF8.GetString(body));
        }

        public void Dispose()
        {
            listener.Stop();
            listener.Close();
        }
    }
}

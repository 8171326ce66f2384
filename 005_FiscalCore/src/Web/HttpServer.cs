using System;
using Commons.Utils;
using ServerCommons.Utils;

namespace FiscalCore.Web
{
    /// <summary>
    /// A port-based HTTP server on top of ServerCommons' HttpWebServer. It listens on all
    /// interfaces only after Start, and every request goes to Serve. The HTTPS listener is created
    /// only for a port above 0; a failure to bind it is logged and the HTTP listener keeps working.
    /// </summary>
    public abstract class HttpServer : IDisposable
    {
        private readonly object serverLock = new object();
        protected readonly ILogger logger;
        private readonly int httpPort;
        private readonly int httpsPort;
        private HttpWebServer httpServer;
        private HttpWebServer httpsServer;
        private bool isDisposed;

        protected HttpServer(ILogger logger, int httpPort, int httpsPort)
        {
            this.logger = logger;
            this.httpPort = httpPort;
            this.httpsPort = httpsPort;
        }

        public int HttpPort => httpPort;

        public int HttpsPort => httpsPort;

        public bool IsListening => httpServer?.IsListening == true;

        protected abstract HttpResponse Serve(HttpRequest request);

        protected abstract void DisposeInternal();

        /// <summary>
        /// The "+" host binds every interface (with HttpListener's managed implementation on Linux
        /// as with http.sys on Windows). Calling Start on a listening server does nothing.
        /// </summary>
        public void Start()
        {
            lock (serverLock)
            {
                if (IsListening)
                    return;

                httpServer = new HttpWebServer("http://+:" + httpPort + "/", Serve);
                logger?.Log("WebServer", "Listening on port " + httpPort);

                if (httpsPort > 0)
                {
                    try
                    {
                        httpsServer = new HttpWebServer("https://+:" + httpsPort + "/", Serve);
                        logger?.Log("WebServer", "Listening on SSL port " + httpsPort);
                    }
                    catch (Exception e)
                    {
                        logger?.Log("WebServer", e);
                    }
                }
            }
        }

        public void Dispose()
        {
            lock (serverLock)
            {
                if (isDisposed)
                    return;
                isDisposed = true;

                httpServer?.Dispose();
                httpsServer?.Dispose();
                httpServer = null;
                httpsServer = null;
            }

            DisposeInternal();
        }
    }
}

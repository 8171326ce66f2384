using System;
using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalCore.Web._1C
{
    /// <summary>
    /// The 1C adapter: a second listener on its own port (1cAdapterSettings.port) for one core. It
    /// takes the same calls as the core's server, "&lt;handler path&gt;/&lt;method&gt;" with or
    /// without the "fiscal/" prefix and a flat JSON body, and runs them through that server's
    /// ExecuteRequest, so the reply is the same JSON.
    /// </summary>
    public class WebServer1C : HttpServer
    {
        private const string LOG_TAG = "1C_Online";
        private const string FISCAL_PREFIX = "fiscal/";

        private readonly Core.FiscalCore fiscalCore;

        public WebServer1C(int port, ILogger logger, Core.FiscalCore fiscalCore) : base(logger, port, 0)
        {
            this.fiscalCore = fiscalCore;
        }

        public Core.FiscalCore FiscalCore => fiscalCore;

        protected override HttpResponse Serve(HttpRequest request)
        {
            var cmd = request.LocalPath.Trim('/');
            if (cmd.StartsWith(FISCAL_PREFIX, StringComparison.OrdinalIgnoreCase))
                cmd = cmd.Substring(FISCAL_PREFIX.Length);

            try
            {
                var body = WebServer.ParseBody(request.Data);
                var webServer = fiscalCore.FiscalService.GetWebServerForCore(fiscalCore);
                return new HttpResponse(200, webServer.ExecuteRequest(cmd, body, "1C " + request.ClientIP), "application/json;charset=utf-8");
            }
            catch (Exception e)
            {
                logger?.Log(LOG_TAG, e);
                return new HttpResponse(200, new JObject
                {
                    ["status"] = (int)(e is FiscalCoreException fce ? fce.Code : FiscalErrorEnum.INVALID_PARAMETER),
                    ["errorMessage"] = e.Message,
                    ["extCode"] = 0,
                    ["extCode2"] = 0,
                });
            }
        }

        protected override void DisposeInternal()
        {
            logger?.Log(LOG_TAG, "1C adapter stopped on port " + HttpPort);
        }
    }
}

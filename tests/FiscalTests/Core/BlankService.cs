using System.Runtime.CompilerServices;
using Commons.Utils;
using FiscalCore.Core;
using FiscalCore.Core.Cores.Blank;
using FiscalCore.Core.License;
using FiscalCore.RPC.Handlers.Internal;
using FiscalCore.Utils;
using FiscalCore.Web;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FiscalTests.Core
{
    /// <summary>
    /// The fiscal service as Program builds it, with the Blank engine's core and its RPC
    /// dispatcher (the handlers BaseFiscalService registers), in a temp base folder: FiscalCore
    /// and PreferenceStorage fix their folders from AppContext.BaseDirectory when first used, so it
    /// points at the temp folder for that moment only. The dispatcher is not bound to a port;
    /// requests go through ExecuteRequest. One module is registered through commons/register.
    /// </summary>
    public sealed class BlankService : IDisposable
    {
        public const string CashierPin = "0000";

        private readonly Host service;

        public BlankService()
        {
            BaseFolder = Path.Combine(Path.GetTempPath(), "fiscal-core-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(BaseFolder);
            object original = AppContext.GetData("APP_CONTEXT_BASE_DIRECTORY");
            AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", BaseFolder + Path.DirectorySeparatorChar);
            try
            {
                FixFolders();
            }
            finally
            {
                AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", original);
            }

            service = new Host(new Logger(Path.Combine(BaseFolder, "log"), "FiscalService"));
            Core = new FiscalCore.Core.FiscalCore(service, new BlankFiscalModuleWrapper());
            Web = service.Serve(Core);

            JObject reply = Call("commons/register", new JObject
            {
                ["username"] = "tester", ["password"] = "secret", ["serialNumber"] = "SN-0001",
                ["place"] = "Магазин №1", ["taxSystems"] = new JArray(0, 1), ["calcTypes"] = new JArray(1, 2, 7),
                ["vatFlag"] = true, ["companyName"] = "ОсОО Тест", ["tin"] = "01234567890123",
                ["businessType"] = 1, ["serviceType"] = 1, ["taxDepartment"] = 1,
                ["streetNumber"] = "1", ["route"] = "Чуй", ["postalCode"] = "720000",
                ["administrativeArea1"] = "", ["administrativeArea2"] = "", ["locality"] = "Бишкек",
                ["location"] = "42.87,74.59", ["cashierName"] = "Кассир",
            });
            Assert.True(reply.Value<int>("status") == 0, reply.ToString());
            Module = Core.FiscalModules.Single();
            SetLicenseValid();
            // For its first seconds the service counts the tray app as connected and would wait
            // for its answers; none comes here.
            while (TrayHandler.IsTrayAppConnected)
                Thread.Sleep(100);
        }

        public string BaseFolder { get; }
        public FiscalCore.Core.FiscalCore Core { get; }
        public WebServer Web { get; }
        public BaseFiscalModuleWrapper Module { get; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void FixFolders()
        {
            _ = FiscalCore.Core.FiscalCore.BASE_FOLDER;
            _ = PreferenceStorage.GlobalPreference;
        }

        /// <summary>
        /// The licence server is unreachable here, so the module's own check ends invalid. Once that
        /// check has run (it is not due again for an hour) the state is set valid, as a reachable
        /// server would leave it.
        /// </summary>
        public void SetLicenseValid()
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (Module.GetLicenseServerStatus() is LicenseServerStatusEnum.UNKNOWN or LicenseServerStatusEnum.CHECKING && DateTime.UtcNow < deadline)
                Thread.Sleep(20);
            Module.ValidateLicense(false);
            Module.SetLicenseState(LicenseStatusEnum.OK, DateTime.Now.AddYears(1), null, null);
        }

        /// <summary>
        /// One request through the dispatcher, as a client's POST to /fiscal/&lt;cmd&gt; would run.
        /// </summary>
        public JObject Call(string cmd, JObject body, string pin = CashierPin)
        {
            if (pin != null && !body.ContainsKey("pin"))
                body["pin"] = pin;
            return JObject.Parse(Web.ExecuteRequest(cmd, body, "test"));
        }

        public void Dispose()
        {
            service.Dispose();
            try
            {
                Directory.Delete(BaseFolder, true);
            }
            catch (IOException)
            {
            }
        }

        private sealed class Host : global::FiscalCore.FiscalService
        {
            public Host(ILogger logger) : base(logger, new ConfigurationBuilder().Build())
            {
            }

            public WebServer Serve(FiscalCore.Core.FiscalCore core)
            {
                supportedCores.Add(core);
                var web = new WebServer(logger, this, core, 4449, 0);
                RegisterHandlers(web, core);
                return web;
            }
        }
    }

    [CollectionDefinition("BlankCore")]
    public class BlankCoreCollection : ICollectionFixture<BlankService>
    {
    }
}

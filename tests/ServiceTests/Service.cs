using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using Commons.Utils;
using FiscalCore.Core;
using FiscalCore.Core.License;
using FiscalCore.RPC;
using FiscalCore.RPC.Handlers;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServiceTests
{
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<Service>
    {
    }

    /// <summary>
    /// The fiscal service as Program.cs starts it (FiscalService, Logger, configuration), inside the
    /// test process. Its base folder, where data/, log/, receipts/ and tools/ live, is a temporary
    /// folder: the runtime's base directory points there while FiscalCore fixes its folders. The
    /// global preferences turn the Blank engine on; the Cloud engine's network config points at the
    /// CloudFiscal and TaxPortal stand-ins, run as processes. One Blank module is registered by
    /// activation code and prints on the virtual (bitmap) printer.
    /// </summary>
    public class Service : IDisposable
    {
        public const int CLOUD = 4445, SMART_CARD = 4447, BLANK = 4449;
        public const string ADMIN_PIN = "1397", INSPECTOR_PIN = "3514", CASHIER_PIN = "0000";

        private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        private readonly List<Process> standIns = new List<Process>();

        public string Base { get; } = Path.Combine(Path.GetTempPath(), "service-tests-" + Guid.NewGuid().ToString("N"));
        public FiscalCore.FiscalService FiscalService { get; private set; }
        public string FmNumber { get; private set; }
        /// <summary>The TaxPortal stand-in's folder: its cash-registers.json and reference.json.</summary>
        public string Portal => Path.Combine(Base, "TaxPortal");

        public Service()
        {
            string ownBase = AppContext.BaseDirectory;
            InProcessService.FixFolders(Base);
            try
            {
                Start(ownBase);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start(string ownBase)
        {
            int cloudPort = FreePort(), portalPort = FreePort();
            StartStandIn("CloudFiscal", cloudPort);
            // The portal serves a copy of its reference lists, which tests may edit.
            Directory.CreateDirectory(Portal);
            File.Copy(Path.Combine(Root, "stubs", "hosts", "TaxPortal", "reference.json"), Path.Combine(Portal, "reference.json"));
            StartStandIn("TaxPortal", portalPort, "--reference", Path.Combine(Portal, "reference.json"));

            // What an installation brings beside the program, and the settings of this run.
            CopyFolder(Path.Combine(ownBase, "tools"), Path.Combine(Base, "tools"));
            string settings = Path.Combine(FiscalCore.Core.FiscalCore.DATA_FOLDER, "settings");
            Write(Path.Combine(settings, "settings.json"), new JObject { ["enableBlankCore"] = true });
            Write(Path.Combine(settings, "FiscalCorePreferences_CLOUD", "networkConfig.json"), new JObject
            {
                ["ofdAddress"] = "http://localhost", ["ofdPort"] = cloudPort.ToString(), ["restURL"] = $"http://localhost:{portalPort}/web-control",
                ["receiptUrl"] = "https://tax.salyk.kg/tax-web-control/client/api/v1/ticket", ["receiptWebSite"] = "tax.salyk.kg", ["ffdVersion"] = 100,
            });
            // Reference rates of the Blank engine (stored as the portal's lists are for the others).
            string blank = Path.Combine(settings, "FiscalCorePreferences_BLANK");
            Write(Path.Combine(blank, "availVATTaxRates.json"), new JArray(Rate(1, 0, 0), Rate(2, 1, 12)));
            Write(Path.Combine(blank, "availSTTaxRates.json"), new JArray(Rate(3, 0, 0), Rate(4, 1, 2)));
            // The engine's own printer (self-test, archive copies) is the virtual one too.
            Write(Path.Combine(blank, "settings.json"), new JObject { ["printerClass"] = "bitmap", ["usePrintQueue"] = false });
            Write(Path.Combine(blank, "printerConfig_bitmap.json"), new JObject());

            FiscalService = new FiscalCore.FiscalService(new Logger(Path.Combine(Base, "log")),
                new ConfigurationBuilder().SetBasePath(Base).AddJsonFile("appsettings.json", optional: true).Build());
            Assert.True(FiscalService.StartFN());

            Ok(BLANK, "commons/register", new JObject { ["activationCode"] = "FIXTURE" });
            FmNumber = WaitRegistration(BLANK, 1)[0]["fmNumber"].ToString();

            // The module prints on the virtual printer, at once (no print queue): read at its start.
            Module.Preferences.Set("printerClass", "bitmap");
            Module.Preferences.Set("printerConfig_bitmap", new JObject());
            Module.Preferences.Set("usePrintQueue", false);
            FiscalService.StopFN();
            Assert.True(FiscalService.StartFN());
        }

        /// <summary>The register call with a login, the cash register's data and its address.</summary>
        public static JObject Registration(string password = "test123") => new JObject
        {
            ["username"] = "test", ["password"] = password, ["serialNumber"] = "SN-1", ["place"] = "Магазин", ["cashierName"] = "Кассир",
            ["taxSystems"] = new JArray(0), ["calcTypes"] = new JArray(1), ["vatFlag"] = false, ["businessType"] = 1, ["serviceType"] = 1, ["taxDepartment"] = 1,
            ["postalCode"] = "720000", ["locality"] = "Бишкек", ["administrativeArea1"] = "", ["administrativeArea2"] = "", ["route"] = "Чуй", ["streetNumber"] = "1", ["location"] = "42.87,74.59",
        };

        private static JObject Rate(int id, int code, decimal rate) => new JObject { ["id"] = id, ["code"] = code, ["rate"] = rate };

        public FiscalCore.Core.FiscalCore Core(string mode = "BLANK") => FiscalService.GetCores().Single(c => c.BaseFiscalModule.Mode == mode);

        /// <summary>The fixture's Blank module, as the current core knows it (a restart makes new objects).</summary>
        public BaseFiscalModuleWrapper Module => Core().FiscalModules.Single(m => m.FiscalMemoryNumber == FmNumber);

        /// <summary>POST http://localhost:port/fiscal/command; the reply as it came (dates left as text).</summary>
        public JObject Call(int port, string command, JObject body = null)
        {
            using var content = new StringContent((body ?? new JObject()).ToString(Formatting.None), Encoding.UTF8, "application/json");
            using var response = http.PostAsync($"http://localhost:{port}/fiscal/{command}", content).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            using var reader = new JsonTextReader(new StringReader(response.Content.ReadAsStringAsync().Result)) { DateParseHandling = DateParseHandling.None };
            return JObject.Load(reader);
        }

        public JObject Ok(int port, string command, JObject body = null)
        {
            JObject reply = Call(port, command, body);
            Assert.True((int)reply["status"] == 0, command + ": " + reply);
            return reply;
        }

        /// <summary>The error reply of a refused call (with the code, when given); its message must contain the text.</summary>
        public JObject Refused(int port, string command, JObject body, FiscalErrorEnum? code, string message)
        {
            JObject reply = Call(port, command, body);
            Assert.NotEqual(0, (int)reply["status"]);
            if (code != null)
                Assert.Equal((int)code, (int)reply["status"]);
            Assert.Contains(message, (string)reply["errorMessage"]);
            return reply;
        }

        /// <summary>The engine's registrations once it lists count of them (registration finishes in the background).</summary>
        public JArray WaitRegistration(int port, int count)
        {
            for (int i = 0; ; i++)
            {
                var registrations = (JArray)Ok(port, "commons/getAllRegistrations")["registrations"];
                if (registrations.Count(r => (bool)r["isRegistered"]) >= count || i == 100)
                    return registrations;
                Thread.Sleep(100);
            }
        }

        /// <summary>Registers a Blank module by activation code and returns its registration.</summary>
        public JObject RegisterBlank(string code)
        {
            int count = Core().FiscalModules.Length;
            Ok(BLANK, "commons/register", new JObject { ["activationCode"] = code });
            return (JObject)WaitRegistration(BLANK, count + 1).Single(r => (string)r["registrationData"]?["activationCode"] == code);
        }

        /// <summary>
        /// Runs a handler method on the started Blank core, as the web server does but without its
        /// checks, with the fixture's module in the request context unless the body names another.
        /// </summary>
        public JObject Run(Action<RPCRequest> method, JObject body = null)
        {
            body ??= new JObject();
            body["fmNumber"] ??= FmNumber;
            var core = Core();
            var request = new JSONRPCRequest(body, new JObject());
            core.SetCurrentContext(new RequestContext(null, (string)body["fmNumber"], (string)body["pin"]));
            try
            {
                method(request);
            }
            finally
            {
                core.SetCurrentContext(null);
            }
            return request.GetResponse();
        }

        /// <summary>
        /// Runs jobs behind the licence check: the real check runs first (the licence server is
        /// unreachable, so it refuses), then the module's state is put valid for the jobs only.
        /// </summary>
        public void Licensed(Action jobs, BaseFiscalModuleWrapper module = null) =>
            InProcessService.BehindLicenceCheck(module ?? Module, () => { jobs(); return 0; });

        /// <summary>Waits until a restart (commons/restart, setNetworkConfig) has replaced the Blank core and its port answers.</summary>
        public void WaitRestarted(FiscalCore.Core.FiscalCore before)
        {
            for (int i = 0; i < 200; i++)
            {
                Thread.Sleep(100);
                var core = FiscalService.GetCores().FirstOrDefault(c => c.BaseFiscalModule.Mode == "BLANK");
                try
                {
                    if (core != null && core != before && core.FiscalModules.Length > 0 && (int)Call(BLANK, "commons/getVersion")["status"] == 0)
                        return;
                }
                catch (AggregateException)
                {
                    // The new core is listed before its web server listens.
                }
            }
            throw new TimeoutException("the service did not restart");
        }

        /// <summary>Pages the virtual printer has printed (receipts/ under the base folder).</summary>
        public int Papers => Directory.Exists(Path.Combine(Base, "receipts")) ? Directory.GetFiles(Path.Combine(Base, "receipts")).Length : 0;

        public ShiftFunctionsHandler Shifts => new ShiftFunctionsHandler(FiscalService, Core());
        public BillFunctionsHandler Bills => new BillFunctionsHandler(FiscalService, Core());

        /// <summary>Opens or closes the fixture module's shift (behind the licence check) unless it already is so.</summary>
        public void Shift(bool open)
        {
            if (((int)Run(Shifts.GetDayState)["dayState"] == 1) != open)
                Licensed(() => Run(open ? Shifts.OpenDay : Shifts.CloseDay));
        }

        private void StartStandIn(string name, int port, params string[] more)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string arg in new[] { Path.Combine(Root, "stubs", "hosts", name, "bin", "Debug", "net10.0", name + ".dll"), "--port", port.ToString(), "--data", Path.Combine(Base, name) }.Concat(more))
                info.ArgumentList.Add(arg);
            var process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            standIns.Add(process);
            WaitListening(port);
        }

        public void Dispose()
        {
            try
            {
                FiscalService?.Dispose();
            }
            finally
            {
                foreach (var process in standIns)
                    Stop(process);
                DeleteFolder(Base);
            }
        }
    }
}

using System.IO.Compression;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using Commons.Utils;
using FiscalCore.Core;
using FiscalCore.Core.License;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IntegrationTests
{
    [CollectionDefinition("integrations")]
    public class IntegrationCollection : ICollectionFixture<IntegrationService>
    {
    }

    /// <summary>
    /// The fiscal service as Program.cs starts it, inside the test process, its base folder a
    /// temporary one, with the Blank engine on and one module registered by activation code that
    /// prints on the virtual printer. The Integrations stand-in (RKeeper server with a login,
    /// Belvaza cloud) and the Payments stand-in (MKassa QR, invoices paid after a second) run as
    /// processes. config/setIntegrationSettings gives the module an RKeeper, a Belvaza, a MoySklad
    /// and a disabled MoySklad integration, which the running service starts.
    /// </summary>
    public class IntegrationService : IDisposable
    {
        public const int BLANK = 4449;
        public const string PAYMENT_SYSTEM = "mk", RKEEPER_USER = "admin", RKEEPER_PASSWORD = "pw";
        public const string BELVAZA = "belvaza1", MOY_SKLAD = "moysklad1", DISABLED = "moysklad2", STORE = "store-1";

        public static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
        private readonly List<Process> standIns = new List<Process>();

        public string Base { get; } = Path.Combine(Path.GetTempPath(), "integration-tests-" + Guid.NewGuid().ToString("N"));
        public FiscalCore.FiscalService FiscalService { get; private set; }
        public string FmNumber { get; private set; }
        public int RKeeperServerPort { get; } = FreePort();
        public int BelvazaPort { get; } = FreePort();
        public int RKeeperPort { get; } = FreePort();
        public int MoySkladPort { get; } = FreePort();
        public int DisabledPort { get; } = FreePort();

        public IntegrationService()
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
            int paymentsPort = FreePort();
            StartStandIn("Integrations", RKeeperServerPort, "--rkeeper-port", RKeeperServerPort.ToString(), "--rkeeper-user", RKEEPER_USER,
                "--rkeeper-password", RKEEPER_PASSWORD, "--belvaza-port", BelvazaPort.ToString(), "--data", Path.Combine(Base, "Integrations"));
            StartStandIn("Payments", paymentsPort, "--mkassa-qr", paymentsPort.ToString(), "--auto-pay", "1");

            CopyFolder(Path.Combine(ownBase, "tools"), Path.Combine(Base, "tools"));
            string settings = Path.Combine(FiscalCore.Core.FiscalCore.DATA_FOLDER, "settings");
            Write(Path.Combine(settings, "settings.json"), new JObject { ["enableBlankCore"] = true });
            string blank = Path.Combine(settings, "FiscalCorePreferences_BLANK");
            Write(Path.Combine(blank, "availVATTaxRates.json"), new JArray(Rate(1, 0, 0), Rate(2, 1, 12)));
            Write(Path.Combine(blank, "availSTTaxRates.json"), new JArray(Rate(3, 0, 0), Rate(4, 1, 2)));
            Write(Path.Combine(blank, "settings.json"), new JObject { ["printerClass"] = "bitmap", ["usePrintQueue"] = false });
            Write(Path.Combine(blank, "printerConfig_bitmap.json"), new JObject());
            // The engine's payment systems: the QR provider RKeeper's invoices are paid with.
            Write(Path.Combine(blank, "paymentSystems.json"), new JObject
            {
                ["paymentSystems"] = new JArray(new JObject
                {
                    ["id"] = PAYMENT_SYSTEM, ["type"] = "mkassa_qr", ["enabled"] = true, ["title"] = "MBank QR", ["transactionCheckPeriodInSeconds"] = 1,
                    ["config"] = new JObject { ["apiUrl"] = $"http://127.0.0.1:{paymentsPort}/api/", ["apiKey"] = "k", ["branch"] = 1, ["login"] = "", ["password"] = "" },
                }),
            });

            FiscalService = new FiscalCore.FiscalService(new Logger(Path.Combine(Base, "log")),
                new ConfigurationBuilder().SetBasePath(Base).AddJsonFile("appsettings.json", optional: true).Build());
            Assert.True(FiscalService.StartFN());
            Ok(BLANK, "commons/register", new JObject { ["activationCode"] = "FIXTURE" });
            for (int i = 0; FmNumber == null; i++)
            {
                FmNumber = (string)((JArray)Ok(BLANK, "commons/getAllRegistrations")["registrations"]).FirstOrDefault(r => (bool)r["isRegistered"])?["fmNumber"];
                Assert.True(i < 100, "the module did not register");
                Thread.Sleep(100);
            }
            Module.Preferences.Set("printerClass", "bitmap");
            Module.Preferences.Set("printerConfig_bitmap", new JObject());
            Module.Preferences.Set("usePrintQueue", false);
            // Read at the module's start.
            FiscalService.StopFN();
            Assert.True(FiscalService.StartFN());

            SetIntegrations($"ws://127.0.0.1:{BelvazaPort}/subscriptions/");
            WaitIntegrations();
        }

        /// <summary>Waits until the integrations' servers listen and Belvaza has subscribed at its cloud.</summary>
        public void WaitIntegrations()
        {
            WaitListening(RKeeperPort);
            WaitListening(MoySkladPort);
            for (int i = 0; !Get(BelvazaPort, "control/terminals").HasValues; i++)
            {
                Assert.True(i < 100, "the Belvaza integration did not subscribe");
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// config/setIntegrationSettings with an RKeeper (at the stand-in unless another server is given), a
        /// Belvaza (at the given address), a MoySklad and a disabled MoySklad integration.
        /// </summary>
        public void SetIntegrations(string belvazaUrl, string rKeeperUrl = null) => Ok(BLANK, "config/setIntegrationSettings", new JObject
        {
            ["fmNumber"] = FmNumber,
            ["integrations"] = new JArray(
                Integration("rkeeper1", "rkeeper", true, new JObject
                {
                    ["httpPort"] = RKeeperPort, ["rKeeperUrl"] = rKeeperUrl ?? $"http://127.0.0.1:{RKeeperServerPort}/rk7api/v0/xmlinterface.xml",
                    ["username"] = RKEEPER_USER, ["password"] = RKEEPER_PASSWORD,
                }),
                Integration(BELVAZA, "belvaza", true, new JObject
                {
                    ["integrationUrl"] = belvazaUrl,
                    ["clientIds"] = new JArray(new JObject { ["clientId"] = "client-1", ["terminalId"] = 7 }),
                }),
                Integration(MOY_SKLAD, "moy_sklad", true, new JObject { ["httpPort"] = MoySkladPort, ["storeId"] = STORE, ["st"] = 0, ["disablePrintReceipts"] = true }),
                Integration(DISABLED, "moy_sklad", false, new JObject { ["httpPort"] = DisabledPort, ["storeId"] = STORE, ["st"] = 0 })),
        });

        private static JObject Integration(string id, string type, bool enabled, JObject config) =>
            new JObject { ["id"] = id, ["type"] = type, ["enabled"] = enabled, ["config"] = config };

        private static JObject Rate(int id, int code, decimal rate) => new JObject { ["id"] = id, ["code"] = code, ["rate"] = rate };

        public BaseFiscalModuleWrapper Module => FiscalService.GetCores().Single(c => c.BaseFiscalModule.Mode == "BLANK").FiscalModules.Single(m => m.FiscalMemoryNumber == FmNumber);

        /// <summary>POST http://127.0.0.1:port/fiscal/command; the reply as it came (dates left as text).</summary>
        public JObject Ok(int port, string command, JObject body = null)
        {
            var (status, text) = Send(HttpMethod.Post, $"http://127.0.0.1:{port}/fiscal/{command}", body ?? new JObject());
            Assert.Equal(200, status);
            JObject reply = Parse(text);
            Assert.True((int)reply["status"] == 0, command + ": " + reply);
            return reply;
        }

        /// <summary>An HTTP call to an integration's server or a stand-in: status and body.</summary>
        public static (int, string) Send(HttpMethod method, string url, JToken body = null)
        {
            using var request = new HttpRequestMessage(method, url);
            if (body != null)
                request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
            using var response = Http.Send(request);
            return ((int)response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        public static JToken Get(int port, string path)
        {
            var (status, text) = Send(HttpMethod.Get, $"http://127.0.0.1:{port}/{path}");
            Assert.True(status == 200, path + ": " + text);
            return JToken.Parse(text);
        }

        /// <summary>Dates stay strings and fractions decimals.</summary>
        public static JObject Parse(string text)
        {
            using var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal };
            return JObject.Load(reader);
        }

        /// <summary>
        /// Runs jobs behind the licence check: the real check runs first (the licence server is
        /// unreachable, so it refuses), then the module's state is put valid for the jobs only.
        /// </summary>
        public T Licensed<T>(Func<T> jobs) => InProcessService.BehindLicenceCheck(Module, jobs);

        /// <summary>A MoySklad retail demand (sale) of two loaves at 90.00 less 10 % (180.00), paid in cash.</summary>
        public static JObject Demand(string id, string store = STORE) => new JObject
        {
            ["meta"] = new JObject { ["id"] = id }, ["moment"] = "2026-12-14 10:00:00",
            ["retailStore"] = new JObject { ["meta"] = new JObject { ["id"] = store } }, ["cashier"] = Cashier,
            ["positions"] = new JArray(new JObject
            {
                ["quantity"] = 2, ["price"] = 9000, ["discount"] = 10, ["vat"] = 0, ["uom"] = new JObject { ["name"] = "шт" },
                ["assortment"] = new JObject { ["meta"] = new JObject { ["id"] = "a1", ["type"] = "good" }, ["name"] = "Хлеб" },
            }),
            ["payments"] = new JObject { ["cashSum"] = 18000 },
        };

        public static JObject Cashier => new JObject { ["firstName"] = "Иван", ["lastName"] = "Петров" };

        /// <summary>POST to the MoySklad integration's own server, as the MoySklad till does: HTTP status and body.</summary>
        public (int, string) MoySklad(string operation, JObject body) =>
            Licensed(() => Send(HttpMethod.Post, $"http://127.0.0.1:{MoySkladPort}/moy_sklad/1.0/{operation}", body));

        public JObject MoySkladOk(string operation, JObject body)
        {
            var (status, text) = MoySklad(operation, body);
            Assert.True(status == 200, operation + ": " + text);
            JObject reply = Parse(text);
            Assert.Equal(FmNumber, (string)reply["fnNumber"]);
            Assert.Equal(Module.LastFdNumber.ToString(), (string)reply["fiscalDocNumber"]);
            // The caller's copy of the document: a zip with the PDF of the receipt or report.
            using var zip = new ZipArchive(new MemoryStream(Convert.FromBase64String((string)reply["receipt"])));
            Assert.StartsWith("%PDF", new StreamReader(zip.GetEntry("receipt.pdf").Open()).ReadToEnd());
            return reply;
        }

        /// <summary>POST /control/push of the Belvaza cloud stand-in, which waits for the service's ack.</summary>
        public JObject Push(JObject command)
        {
            var (status, text) = Licensed(() => Send(HttpMethod.Post, $"http://127.0.0.1:{BelvazaPort}/control/push?fmNumber={FmNumber}&wait=60", command));
            Assert.True(status == 200, text);
            JObject result = Parse(text);
            Assert.Equal((long)result["id"], (long)result["ack"]);
            return result;
        }

        /// <summary>The body of bills/openAndCloseRec: one tea at 50.00 paid in cash, by the cashier.</summary>
        public static JObject Receipt() => new JObject
        {
            ["recType"] = 1, ["pin"] = "0000",
            ["goods"] = new JArray(new JObject { ["count"] = "1", ["price"] = "50.00", ["itemName"] = "Чай", ["vatNum"] = 0, ["stNum"] = 0 }),
            ["payItems"] = new JArray(new JObject { ["payType"] = 0, ["total"] = "50.00" }),
        };

        /// <summary>Opens or closes the module's shift through shifts/openDay|closeDay unless it already is so.</summary>
        public void Shift(bool open)
        {
            if (Module.GetState().ShiftOpened != open)
                Licensed(() => Ok(BLANK, open ? "shifts/openDay" : "shifts/closeDay", new JObject { ["fmNumber"] = FmNumber }));
        }

        private void StartStandIn(string name, int port, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(Root, "stubs", "hosts", name, "bin", "Debug", "net10.0", name + ".dll"));
            foreach (string arg in args)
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

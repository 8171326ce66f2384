/*
 * Sets up, once for the "esep" collection, the TaxPortal and EsepConnector hosts as dotnet child
 * processes, then a FiscalService object inside the test process whose data folder is wiped and
 * given settings that enable the Esep engine and point restURL at the portal. After StartFN it
 * registers the connector's cash register with PIN 1234 and keeps the reply and the one fiscal
 * module for tests. Call adds the registration number and admin PIN to each body unless told not
 * to, so most tests pass only their own fields. StopConnector and StartConnector let a test swap
 * the connector out while the service keeps running.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Commons.Utils;
using FiscalCore.Core;
using FiscalCore.Core.License;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EsepTests
{
    /// <summary>
    /// Every class marked [Collection("esep")] shares this fixture, so they run one after another
    /// against one service and one connector.
    /// </summary>
    [CollectionDefinition("esep")]
    public class EsepCollection : ICollectionFixture<EsepService>
    {
    }

    /// <summary>
    /// The fiscal service with enableEsepCore, inside the test process (its base folder is the test
    /// binaries' folder, its data/ made anew), the Esep connector and the tax portal stand-ins as
    /// processes with temp data folders, and the cash register of the connector's users.json
    /// registered through commons/register. The licence server is unreachable, so once its check
    /// has failed the module's licence state is set valid for the shift and bill jobs.
    /// </summary>
    public class EsepService : IDisposable
    {
        /// <summary>
        /// The key of this cash register in the connector's state.json; ConnectorState reads its
        /// entry by it.
        /// </summary>
        public const string REGISTRATION_NUMBER = "0000000000012345";
        public const string FM_NUMBER = "9999078900001234";
        /// <summary>
        /// Added to each Call body that has no pin; the registration at startup uses 1234 through
        /// RegisterBody instead.
        /// </summary>
        public const string ADMIN_PIN = "1397";

        private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        private readonly string temp = Path.Combine(Path.GetTempPath(), "esep-tests-" + Guid.NewGuid().ToString("N"));
        private readonly FiscalCore.FiscalService service;
        private Process connector;
        private Process portal;

        /// <summary>
        /// Chosen once per fixture, so a restarted connector comes back on the same port and
        /// ServiceUrl stays valid for the registered module.
        /// </summary>
        public int ConnectorPort { get; } = FreePort();
        public string ConnectorData => Path.Combine(temp, "connector");
        public string ServiceUrl => $"http://127.0.0.1:{ConnectorPort}/";
        public JObject Registration { get; }
        public BaseFiscalModuleWrapper Module { get; }

        public EsepService()
        {
            try
            {
                int portalPort = FreePort();
                portal = Start("TaxPortal", "--port", portalPort.ToString(), "--data", Path.Combine(temp, "portal"));
                WaitListening(portalPort);
                StartConnector();

                // The data folder is deleted and rebuilt so no earlier registration survives, and
                // the settings exist before the service is constructed.
                string data = FiscalCore.Core.FiscalCore.DATA_FOLDER;
                if (Directory.Exists(data))
                    Directory.Delete(data, true);
                Directory.CreateDirectory(Path.Combine(data, "settings", "FiscalCorePreferences_ESEP"));
                File.WriteAllText(Path.Combine(data, "settings", "settings.json"), "{\"enableEsepCore\":true}");
                // Only restURL points at the portal; ofdAddress and ofdPort are left empty.
                File.WriteAllText(Path.Combine(data, "settings", "FiscalCorePreferences_ESEP", "networkConfig.json"),
                    new JObject { ["ofdAddress"] = "", ["ofdPort"] = "", ["restURL"] = $"http://127.0.0.1:{portalPort}/web-control", ["receiptUrl"] = "https://tax.salyk.kg/tax-web-control/client/api/v1/ticket", ["receiptWebSite"] = "tax.salyk.kg", ["ffdVersion"] = 100 }.ToString());

                // Runs with an empty configuration and logs into the temp folder.
                service = new FiscalCore.FiscalService(new Logger(Path.Combine(temp, "log")), new ConfigurationBuilder().Build());
                // StartFN must succeed before any RPC; Call then posts to port 4445.
                Assert.True(service.StartFN());

                // register: false, so Call adds neither the registration number nor the admin PIN
                // to this body.
                Registration = Call("commons/register", RegisterBody("1234"), register: false);
                // Single throws unless exactly one core has modules and it holds exactly one.
                Module = service.GetCores().Single(c => c.FiscalModules.Length > 0).FiscalModules.Single();
                InProcessService.PutLicenseValid(Module);
            }
            catch
            {
                // A fixture whose constructor throws is never disposed, so the started processes
                // and the service are released here before rethrowing.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// A new object on each call, so what Call adds to it never reaches a later request.
        /// </summary>
        public JObject RegisterBody(string pin) => new JObject
        {
            ["serviceUrl"] = ServiceUrl, ["login"] = "esep", ["password"] = "esep123", ["registrationNumber"] = REGISTRATION_NUMBER,
            ["serialNumber"] = "SN-ESEP-1", ["pin"] = pin, ["vatFlag"] = true, ["username"] = "esep",
        };

        /// <summary>POST to the 4445 engine; the module's registration number and the admin PIN are added unless register is false.</summary>
        public JObject Call(string command, JObject body = null, bool register = true)
        {
            body ??= new JObject();
            if (register)
            {
                // ??= on a JObject index sets only fields the caller left out, so a test can pass
                // its own registrationNumber or pin.
                body["registrationNumber"] ??= REGISTRATION_NUMBER;
                body["pin"] ??= ADMIN_PIN;
            }
            using var content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
            using var response = http.PostAsync("http://127.0.0.1:4445/fiscal/" + command, content).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // DateParseHandling.None keeps dates as the strings the engine sent, which lets tests
            // check their text with StartsWith.
            using var reader = new JsonTextReader(new StringReader(response.Content.ReadAsStringAsync().Result)) { DateParseHandling = DateParseHandling.None };
            return JObject.Load(reader);
        }

        public JObject Ok(string command, JObject body = null)
        {
            JObject reply = Call(command, body);
            Assert.True((int)reply["status"] == 0, command + ": " + reply);
            return reply;
        }

        /// <summary>The connector's saved state of the cash register.</summary>
        public JObject ConnectorState() => (JObject)JObject.Parse(File.ReadAllText(Path.Combine(ConnectorData, "state.json")))[REGISTRATION_NUMBER];

        public void StopConnector()
        {
            Stop(ref connector);
        }

        public void StartConnector()
        {
            // Reuses ConnectorPort and ConnectorData, so the restarted connector reads any state a
            // test edited while it was down.
            connector = Start("EsepConnector", "--port", ConnectorPort.ToString(), "--data", ConnectorData);
            WaitListening(ConnectorPort);
        }

        public void OpenShift()
        {
            // Only dayState 0 triggers openDay; any other value is left as it is.
            if ((int)Ok("shifts/getDayState")["dayState"] == 0)
                Ok("shifts/openDay");
        }

        public void CloseShift()
        {
            // Only dayState 1 triggers closeDay.
            if ((int)Ok("shifts/getDayState")["dayState"] == 1)
                Ok("shifts/closeDay");
        }

        private Process Start(string name, params string[] args)
        {
            // No working directory is set, so the hosts run in the test process's current
            // directory.
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(Root, "stubs", "hosts", name, "bin", "Debug", "net10.0", name + ".dll"));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            var process = Process.Start(info);
            // Empty handlers: output is read and dropped so the child's pipes do not fill.
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        private static void Stop(ref Process process)
        {
            if (process == null)
                return;
            Fixtures.Stop(process);
            // Nulling the field through ref makes a repeated Stop return at once.
            process = null;
        }

        public void Dispose()
        {
            try
            {
                // service is null when the constructor failed before creating it; the finally
                // still stops both processes and deletes temp if Dispose throws.
                service?.Dispose();
            }
            finally
            {
                Stop(ref connector);
                Stop(ref portal);
                DeleteFolder(temp);
            }
        }
    }
}

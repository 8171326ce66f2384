/*
 * Checks the service's start and its "commons" jobs that need no licence through the Service
 * fixture that xUnit builds once for the "service" collection and passes to each test class. Most
 * calls are HTTP posts to an engine's port via Ok or Refused, which assert the reply's status.
 * Some tests register extra Blank modules or restart the service, and every class in the
 * collection sees that state. After a restart the fixture's Core and Module resolve to new
 * objects, so a test keeps the old core and waits with WaitRestarted until a different one
 * answers.
 */
using System.Collections.Concurrent;
using Commons.Utils;
using Makaretu.Dns;
using Newtonsoft.Json.Linq;
using Xunit;
using static ServiceTests.Service;

namespace ServiceTests
{
    /// <summary>The service's start and its "commons" jobs that need no licence, over HTTP.</summary>
    [Collection("service")]
    public class CommonsTests
    {
        /// <summary>
        /// The shared fixture, the same instance for every test class in the "service" collection.
        /// </summary>
        private readonly Service service;

        public CommonsTests(Service service)
        {
            this.service = service;
        }

        [Fact]
        public void Each_engine_answers_on_its_port()
        {
            // Each port constant is paired with the coreMode text its getRegistrationStatus reply
            // must name, including the Smart Card engine, which has no module.
            foreach (var (port, mode) in new[] { (CLOUD, "CLOUD"), (SMART_CARD, "SMART_CARD"), (BLANK, "BLANK") })
            {
                Assert.False(string.IsNullOrEmpty((string)service.Ok(port, "commons/getVersion")["serviceVersion"]));
                Assert.Equal(mode, (string)service.Ok(port, "commons/getRegistrationStatus")["coreMode"]);
            }
        }

        [Fact]
        public void Advertises_itself_by_mdns_with_its_last_fm_number()
        {
            // A registration renames the engine's advertisement after its last module.
            service.RegisterBlank("MDNS");
            var modules = service.Core().FiscalModules;
            // The expected instance name is the last module's FM number plus "+N" for the other N
            // modules: with three modules whose last is 123, it is "FiscalCore_123+2".
            string expected = "FiscalCore_" + modules.Last().FiscalMemoryNumber + (modules.Length > 1 ? "+" + (modules.Length - 1) : "");
            var found = new ConcurrentDictionary<string, bool>();
            using var mdns = new ServiceDiscovery();
            // Labels[0] is the first label of the discovered instance name, the part that carries
            // the engine's name.
            mdns.ServiceInstanceDiscovered += (s, e) => found[e.ServiceInstanceName.Labels[0]] = true;
            // Up to 30 rounds of 200 ms, about 6 seconds, re-sending the query each round and
            // stopping as soon as the expected name has been seen.
            for (int i = 0; i < 30 && !found.ContainsKey(expected); i++)
            {
                mdns.QueryServiceInstances("_http._tcp");
                Thread.Sleep(200);
            }
            Assert.Contains(expected, found.Keys);
        }

        [Fact]
        public void Tells_its_date_and_time()
        {
            // One minute of tolerance either side of the test machine's clock.
            DateTime time = Helper.parseDate((string)service.Ok(BLANK, "commons/getDateTime")["dateTime"]);
            Assert.InRange(time, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void Lists_registrations_and_the_status_of_the_asked_module()
        {
            // Single fails if the fixture's FM number is listed twice or not at all.
            JObject registration = (JObject)service.Ok(BLANK, "commons/getAllRegistrations")["registrations"].Single(r => (string)r["fmNumber"] == service.FmNumber);
            Assert.True((bool)registration["isRegistered"]);
            Assert.Equal("BLANK", (string)registration["coreMode"]);

            JObject status = service.Ok(BLANK, "commons/getRegistrationStatus", new JObject { ["fmNumber"] = service.FmNumber });
            // The status asked by FM number must agree with that module's entry in the full list.
            Assert.Equal((string)registration["registrationNumber"], (string)status["registrationNumber"]);
            Assert.Equal((string)registration["registrationData"]["companyName"], (string)status["registrationData"]["companyName"]);

            // An engine without modules answers with its mode and no registration.
            JObject none = service.Ok(SMART_CARD, "commons/getRegistrationStatus");
            Assert.False((bool)none["isRegistered"]);
            Assert.Equal(JTokenType.Null, none["fmNumber"].Type);
        }

        [Fact]
        public void Network_config_is_read_offered_and_set_across_the_restart()
        {
            // This value comes from the CLOUD networkConfig.json that the fixture's Start writes.
            Assert.Equal("http://localhost", (string)service.Ok(CLOUD, "commons/getNetworkConfig")["ofdAddress"]);
            Assert.NotNull(service.Ok(BLANK, "commons/getNetworkConfigs")["configs"]["Без ОФД"]["receiptUrl"]);

            // The core is taken before the call because setNetworkConfig restarts the service, and
            // WaitRestarted needs the old object to tell when it has been replaced.
            var before = service.Core();
            service.Ok(BLANK, "commons/setNetworkConfig", new JObject { ["receiptWebsite"] = "receipts.test" });
            service.WaitRestarted(before);
            JObject config = service.Ok(BLANK, "commons/getNetworkConfig");
            Assert.Equal("receipts.test", (string)config["receiptWebsite"]);
            // Values the call was not given keep their old setting: ffdVersion stays at the
            // fixture's 100.
            Assert.Equal(100, (int)config["ffdVersion"]);
        }

        [Fact]
        public void Licence_is_refused_and_stays_refused()
        {
            // The second round checks that a failed licence check still refuses on the next call.
            for (int i = 0; i < 2; i++)
            {
                JObject licence = service.Ok(BLANK, "commons/getLicenseStatus");
                Assert.False((bool)licence["isLicenseValid"]);
                Assert.Contains("сервера лицензий", (string)licence["licenseMessage"]);
                // A job that needs a licence is refused with AccessError, and the error message
                // carries the licence message itself.
                service.Refused(BLANK, "shifts/getDayState", new JObject { ["pin"] = CASHIER_PIN }, FiscalErrorEnum.AccessError, (string)licence["licenseMessage"]);
            }
        }

        [Fact]
        public void Restart_brings_the_engines_back_with_their_modules()
        {
            var before = service.Core();
            service.Ok(BLANK, "commons/restart");
            service.WaitRestarted(before);
            Assert.Contains(service.Core().FiscalModules, m => m.FiscalMemoryNumber == service.FmNumber && m.RegistrationData != null);
            Assert.Equal(0, (int)service.Ok(CLOUD, "commons/getVersion")["status"]);
        }

        [Fact]
        public void Lends_its_smart_card_reader_to_a_remote_facade_which_gets_the_readers_error()
        {
            // The calls a SmartCardFacade with an "http:" reader name sends; this machine has no reader.
            foreach (string command in new[] { "commons/getSmartCardConfig", "commons/sendSmartCardAPDU" })
                service.Refused(SMART_CARD, command, new JObject { ["packet"] = "AKQEAAU=" }, FiscalErrorEnum.SMARTCARD_NOT_CONFIGURED, "Смарт-карта не настроена");
            // Terminating is accepted even though no reader is configured.
            service.Ok(SMART_CARD, "commons/terminateSmartCard");
        }
    }
}

/*
 * Exercises registration on the Blank and Cloud engines, re-registration, closing a fiscal memory,
 * and users and roles. Cloud registrations made with a portal login end up in the JSON files of
 * the TaxPortal process under Service.Portal. Tests read those files back and may edit
 * reference.json, whose changes reach the service after updateRESTData. Registration finishes in
 * the background, so tests poll with WaitRegistration and pick their entry by activation code or
 * serial number. Tests add modules to the shared fixture and restart it, so lookups filter by FM
 * number rather than relying on counts or positions.
 */
using Commons.Utils;
using Newtonsoft.Json.Linq;
using Xunit;
using static ServiceTests.Service;

namespace ServiceTests
{
    /// <summary>Registration, re-registration, closing of the fiscal memory, and the users.</summary>
    [Collection("service")]
    public class RegistrationTests
    {
        /// <summary>
        /// The shared fixture, whose modules and restarts are seen by every test class in the
        /// "service" collection.
        /// </summary>
        private readonly Service service;

        public RegistrationTests(Service service)
        {
            this.service = service;
        }

        [Fact]
        public void Blank_registers_by_activation_code_with_the_data_of_its_registered_module()
        {
            // RegisterBlank waits until one more registered module is listed, then returns the
            // entry with this activation code.
            JObject registration = service.RegisterBlank("SECOND");
            Assert.NotEqual(service.FmNumber, (string)registration["fmNumber"]);
            // The registration number of a Blank module is 16 characters long.
            Assert.Equal(16, ((string)registration["registrationNumber"]).Length);
            // A new Blank module takes its company name from the registration data of the
            // fixture's module.
            Assert.Equal((string)service.Module.RegistrationData.CompanyName, (string)registration["registrationData"]["companyName"]);
        }

        [Fact]
        public void Cloud_registers_by_activation_code_at_its_cloud_service()
        {
            service.Ok(CLOUD, "commons/register", new JObject { ["activationCode"] = "CLOUD-1" });
            // The entry is matched by the activation code stored in its registration data.
            JObject registration = (JObject)service.WaitRegistration(CLOUD, 1).First(r => (string)r["registrationData"]["activationCode"] == "CLOUD-1");
            Assert.True((bool)registration["isFmSetup"]);
            Assert.False(string.IsNullOrEmpty((string)registration["registrationNumber"]));
            // The company name contains the activation code.
            Assert.Contains("CLOUD-1", (string)registration["registrationData"]["companyName"]);
        }

        [Fact]
        public void Cloud_registers_with_a_portal_login_and_reregisters_keeping_its_number()
        {
            // Registration() builds a login, the cash register's data and an address with serial
            // number SN-1.
            JObject body = Registration();
            service.Ok(CLOUD, "commons/register", body);
            // Last takes the final listed registration with serial SN-1.
            JObject first = (JObject)service.Ok(CLOUD, "commons/getAllRegistrations")["registrations"].Last(r => (string)r["registrationData"]["serialNumber"] == "SN-1");
            Assert.Equal("ОсОО «Тестовая касса»", (string)first["registrationData"]["companyName"]);

            // Sending the existing registrationNumber with updateReasons turns the register call
            // into an update of that cash register. Here the place also changes.
            body["registrationNumber"] = first["registrationNumber"];
            body["updateReasons"] = new JArray(0, 3);
            body["place"] = "Склад";
            service.Ok(CLOUD, "commons/register", body);
            JObject status = service.Ok(CLOUD, "commons/getRegistrationStatus", new JObject { ["registrationNumber"] = first["registrationNumber"] });
            Assert.Equal("Склад", (string)status["registrationData"]["place"]);
            // The update keeps the fiscal memory number of the first registration.
            Assert.Equal((string)first["fmNumber"], (string)status["fmNumber"]);
            JObject atPortal = PortalRegister((string)first["fmNumber"]);
            // The portal stores the place as storeName, and its last update entry carries the
            // reasons as compact JSON "[0,3]".
            Assert.Equal(("Склад", "[0,3]"), ((string)atPortal["storeName"], atPortal["updates"].Last()["updateReasons"].ToString(Newtonsoft.Json.Formatting.None)));
        }

        [Fact]
        public void Closing_the_fm_of_a_portal_registration_takes_it_off_the_portal()
        {
            JObject body = Registration();
            // A serial number of its own keeps the lookup below from matching SN-1 entries.
            body["serialNumber"] = "SN-CLOSE";
            service.Ok(CLOUD, "commons/register", body);
            string fm = (string)service.Ok(CLOUD, "commons/getAllRegistrations")["registrations"].Last(r => (string)r["registrationData"]["serialNumber"] == "SN-CLOSE")["fmNumber"];

            service.Ok(CLOUD, "commons/closeFN", new JObject { ["fmNumber"] = fm, ["cashierName"] = "Кассир" });
            // The portal marks both the cash register (status CLOSED) and its fiscal memory entry
            // (closed) as closed.
            Assert.Equal("CLOSED", (string)PortalRegister(fm)["status"]);
            Assert.True((bool)PortalData["fiscalMemories"].Single(f => (string)f["fiscalMemoryNumber"] == fm)["closed"]);
        }

        [Fact]
        public void Reference_lists_come_from_the_portal_and_a_reload_takes_its_changes()
        {
            // The same login that Registration() uses by default.
            var login = new JObject { ["username"] = "test", ["password"] = "test123" };
            string file = Path.Combine(service.Portal, "reference.json");
            // The expectations are read from the same reference.json file the portal serves.
            JObject reference = JObject.Parse(File.ReadAllText(file));
            var before = service.Core();
            // new JObject(login) copies the login, so adding forced leaves login unchanged for the
            // updateRESTData call below.
            JObject lists = service.Ok(CLOUD, "commons/getRESTData", new JObject(login) { ["forced"] = true });
            // Only active tax systems are offered, in the file's order.
            Assert.Equal(reference["taxSystems"].Where(t => (bool)t["active"]).Select(t => (string)t["name"]), lists["taxSystems"].Select(t => (string)t["name"]));
            // The VAT rates offered are 0 and 12.
            Assert.Equal(new[] { 0m, 12m }, lists["taxRates"]["vat"].Select(t => (decimal)t["rate"]));
            // Loading the lists restarts the service, so the test waits before editing the
            // reference.
            service.WaitRestarted(before);

            // Exactly one calc item attribute is inactive. It is switched on in the portal's file,
            // so after updateRESTData and the restart it must appear in calcItems.
            JToken inactive = reference["calcItemAttributes"].Single(i => !(bool)i["active"]);
            inactive["active"] = true;
            File.WriteAllText(file, reference.ToString());
            before = service.Core();
            service.Ok(CLOUD, "commons/updateRESTData", login);
            service.WaitRestarted(before);
            // The calcItems scope returns just that list, without a login.
            lists = service.Ok(CLOUD, "commons/getRESTData", new JObject { ["scope"] = "calcItems" });
            Assert.Contains((string)inactive["name"], lists["calcItems"].Select(i => (string)i["name"]));
        }

        [Fact]
        public void Nomenclature_finds_the_portal_catalog_loaded_by_updateRESTData()
        {
            // A Cloud module of its own, so the catalog loads for a known FM number.
            service.Ok(CLOUD, "commons/register", new JObject { ["activationCode"] = "CLOUD-CATALOG" });
            string fm = (string)service.WaitRegistration(CLOUD, 1).First(r => (string)r["registrationData"]["activationCode"] == "CLOUD-CATALOG")["fmNumber"];
            var before = service.Core();
            // updateRESTData with an fmNumber loads the portal's catalog for that module, then
            // restarts the service.
            service.Ok(CLOUD, "commons/updateRESTData", new JObject { ["username"] = "test", ["password"] = "test123", ["fmNumber"] = fm });
            service.WaitRestarted(before);

            string file = Path.Combine(service.Portal, "reference.json");
            JObject reference = JObject.Parse(File.ReadAllText(file));
            JToken item = reference["baseCatalog"][0];
            // Looks up goods by barcode. forceUpdate true makes the lookup take the portal's
            // current catalog.
            Func<string, bool, JArray> find = (barcode, force) => (JArray)service.Ok(CLOUD, "nomenclature/getNomenclature",
                new JObject { ["fmNumber"] = fm, ["barcode"] = barcode, ["forceUpdate"] = force })["items"];
            // The licence check runs on the Cloud module being queried, not on the fixture's Blank
            // module.
            service.Licensed(() =>
            {
                Assert.Equal((string)item["name"], (string)find((string)item["barcode"], false).Single()["name"]);
                // A barcode not in the catalog gives an empty list.
                Assert.Empty(find("0000000000000", false));
                item["name"] = "Хлеб ржаной";
                File.WriteAllText(file, reference.ToString());
                // After the rename in the portal's file, a forced lookup returns the new name.
                Assert.Equal("Хлеб ржаной", (string)find((string)item["barcode"], true).Single()["name"]);
            }, service.Core("CLOUD").FiscalModules.Single(m => m.FiscalMemoryNumber == fm));
        }

        /// <summary>
        /// The file is read again on each use, so it reflects the portal process's latest writes.
        /// </summary>
        private JObject PortalData => JObject.Parse(File.ReadAllText(Path.Combine(service.Portal, "cash-registers.json")));

        /// <summary>The portal's active or closed cash register of the fiscal memory.</summary>
        private JObject PortalRegister(string fm) => (JObject)PortalData["cashRegisters"].Single(c => (string)c["fiscalMemoryNumber"] == fm);

        [Fact]
        public void Registration_is_refused_without_its_required_data_or_a_valid_login()
        {
            // Each case breaks one required field of a valid body: an empty string, an empty
            // array, or, for a null value, a removed key.
            var cases = new (string key, JToken value, string message)[]
            {
                ("serialNumber", "", "Серийный номер ККМ не введён"),
                ("calcTypes", new JArray(), "Предметы расчёта не выбраны"),
                ("taxSystems", new JArray(), "Системы налогообложения не выбраны"),
                ("location", null, "Cannot detect GPS location"),
            };
            foreach (var (key, value, message) in cases)
            {
                JObject body = Registration();
                // A null value removes the key rather than sending a JSON null.
                if (value == null)
                    body.Remove(key);
                else
                    body[key] = value;
                service.Refused(BLANK, "commons/register", body, FiscalErrorEnum.ERR_FM_SETUP, message);
            }
            // A wrong password is refused by the Cloud engine with FISCAL_MODULE_ERROR.
            service.Refused(CLOUD, "commons/register", Registration("wrong"), FiscalErrorEnum.FISCAL_MODULE_ERROR, "Некорректный логин или пароль");
        }

        [Fact]
        public void Closed_fiscal_memory_takes_no_more_documents()
        {
            // A separate module is closed so the fixture's module stays usable.
            string fm = (string)service.RegisterBlank("TO-CLOSE")["fmNumber"];
            var module = service.Core().FiscalModules.Single(m => m.FiscalMemoryNumber == fm);
            string queue = Path.Combine(module.DataFolder, "printQueue");
            // The count is 0 when the queue folder does not exist yet.
            int queued = Directory.Exists(queue) ? Directory.GetFiles(queue).Length : 0;

            service.Ok(BLANK, "commons/closeFN", new JObject { ["fmNumber"] = fm, ["cashierName"] = "Кассир" });
            // The closing report went to the module's printer (the ESC/POS default, with no device
            // here, so it waits in the print queue).
            Assert.Contains(Directory.GetFiles(queue), f => File.ReadAllText(f).Contains("ОТЧЁТ О ЗАКРЫТИИ ФМ"));
            Assert.True(Directory.GetFiles(queue).Length > queued);

            // Run does not catch the handler's exception, so opening a shift on the closed fiscal
            // memory surfaces as an RPCException.
            var error = Assert.Throws<FiscalCore.Utils.RPCException>(() => service.Licensed(() => service.Run(service.Shifts.OpenDay, new JObject { ["fmNumber"] = fm }), module));
            Assert.Contains("закрыт", error.Message);
        }

        [Fact]
        public void Users_log_in_by_pin_and_out()
        {
            // Logging in with the cashier PIN also sets the module's CurrentUser.
            JObject user = (JObject)service.Ok(BLANK, "commons/auth", new JObject { ["pin"] = CASHIER_PIN, ["fmNumber"] = service.FmNumber })["user"];
            Assert.Equal("Кассир", (string)user["name"]);
            Assert.Equal("Cashier", (string)user["roles"][0]["type"]);
            Assert.Equal("Кассир", service.Module.CurrentUser.Name);

            // Logging out clears CurrentUser.
            service.Ok(BLANK, "commons/logout", new JObject { ["fmNumber"] = service.FmNumber });
            Assert.Null(service.Module.CurrentUser);
            // An unknown PIN is refused. No error code is checked, only the message.
            service.Refused(BLANK, "commons/auth", new JObject { ["pin"] = "9999" }, null, "Пользователь с таким пином не найден");
        }

        [Fact]
        public void Module_has_the_default_users_and_lists_its_cashiers()
        {
            // ToDictionary requires each PIN to be unique, and Single requires exactly one role
            // per user.
            var users = service.Module.Users.GetAllUsers().ToDictionary(u => u.Pin, u => u.Name + "/" + u.Roles.Single().Type);
            Assert.Equal("Админ/Admin", users[ADMIN_PIN]);
            Assert.Equal("Инспектор/Inspector", users[INSPECTOR_PIN]);
            Assert.Equal("Кассир/Cashier", users[CASHIER_PIN]);

            var cashiers = (JArray)service.Ok(BLANK, "commons/getCashiers", new JObject { ["fmNumber"] = service.FmNumber })["cashiers"];
            // Only the user with the Cashier role is listed as a cashier.
            Assert.Equal(new[] { "Кассир" }, cashiers.Select(c => (string)c["name"]));
        }

        [Fact]
        public void A_role_the_job_does_not_name_is_refused_and_the_administrator_passes()
        {
            // A date range wide enough to take in every document.
            var body = new JObject { ["fmNumber"] = service.FmNumber, ["dateFrom"] = "01.01.2020 00:00:00", ["dateTo"] = "01.01.2100 00:00:00" };
            body["pin"] = CASHIER_PIN;
            service.Refused(BLANK, "inspector/getShortReport", body, FiscalErrorEnum.AccessError, "Недостаточно прав");
            body["pin"] = ADMIN_PIN;
            // The administrator may run the inspector's job although it does not name that role.
            service.Ok(BLANK, "inspector/getShortReport", body);
        }
    }
}

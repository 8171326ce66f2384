using Commons.Utils;
using FiscalCore.Core.Commons;
using FiscalCore.Core.License;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FiscalTests.Core
{
    /// <summary>
    /// What the dispatcher refuses before a handler runs: an unknown method, a user without the
    /// handler's role, a module without a valid licence, a settings change during a shift.
    /// </summary>
    [Collection("BlankCore")]
    public class DispatcherTests
    {
        private readonly BlankService service;

        public DispatcherTests(BlankService service)
        {
            this.service = service;
        }

        private static void Refused(JObject reply, FiscalErrorEnum status, string message)
        {
            Assert.Equal((int)status, reply.Value<int>("status"));
            Assert.Contains(message, reply.Value<string>("errorMessage"));
        }

        [Fact]
        public void UnknownMethodIsRefused()
        {
            Refused(service.Call("shifts/noSuchMethod", new JObject()), FiscalErrorEnum.UNSUPPORTED, "shifts/noSuchMethod");
            // Methods are matched without regard to case.
            Assert.Equal(0, service.Call("SHIFTS/GETDAYSTATE", new JObject()).Value<int>("status"));
        }

        [Fact]
        public void UserWithoutTheHandlersRoleIsRefused()
        {
            // The inspector's methods refuse the cashier, who may print the shift's reports.
            Refused(service.Call("inspector/getShortReport", new JObject(), BlankService.CashierPin), FiscalErrorEnum.AccessError, "Недостаточно прав");
            Refused(service.Call("shifts/printXReport", new JObject(), "9999"), FiscalErrorEnum.PIN_ERROR, "пином не найден");
            Assert.Equal(0, service.Call("shifts/printXReport", new JObject(), BlankService.CashierPin).Value<int>("status"));
        }

        [Fact]
        public void ModuleWithoutValidLicenceRefusesLicensedHandlers()
        {
            var module = service.Module;
            bool opened = module.GetState().ShiftOpened;
            module.SetLicenseState(LicenseStatusEnum.EXPIRED, DateTime.Now.AddDays(-1), null, null);
            try
            {
                var reply = service.Call(opened ? "shifts/closeDay" : "shifts/openDay", new JObject());
                Refused(reply, FiscalErrorEnum.AccessError, "Лицензия");
                Assert.Equal(ShiftErrorCodesEnum.LICENSE_EXPIRED, reply.Value<int>("extCode"));
                Assert.Equal(opened, module.GetState().ShiftOpened);

                // A valid status past its expiry date refuses as well.
                module.SetLicenseState(LicenseStatusEnum.OK, DateTime.Now.AddMinutes(-1), null, null);
                Refused(service.Call("bills/registerDeposit", new JObject { ["amount"] = "1" }), FiscalErrorEnum.AccessError, "Лицензия");

                // Handlers that need no licence still answer.
                Assert.Equal(0, service.Call("commons/getLicenseStatus", new JObject()).Value<int>("status"));
            }
            finally
            {
                module.SetLicenseState(LicenseStatusEnum.OK, DateTime.Now.AddYears(1), null, null);
            }
        }

        [Fact]
        public void SettingsAreRefusedWhileTheShiftIsOpen()
        {
            Assert.Equal(0, service.Call("shifts/openDay", new JObject { ["ignoreOpenShift"] = true }).Value<int>("status"));
            var delete = new JObject { ["id"] = 999999 };
            Refused(service.Call("config/deleteUser", delete), FiscalErrorEnum.InvalidOperation, "закройте смену");
            // Methods marked so are allowed during the shift.
            Assert.Equal(0, service.Call("config/getTaxRates", new JObject()).Value<int>("status"));
            Assert.Equal(0, service.Call("shifts/closeDay", new JObject()).Value<int>("status"));
            Assert.Equal(0, service.Call("config/deleteUser", delete).Value<int>("status"));
        }
    }
}

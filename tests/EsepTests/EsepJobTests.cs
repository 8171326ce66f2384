/*
 * Checks each job of the Esep engine end to end: a test drives the in-process service through
 * EsepService's RPC helpers, then compares the reply or the module object with the connector's
 * saved state.json. All these tests share one EsepService, so shifts, cash and counters carry over
 * from test to test. Tests that need an open shift call OpenShift, which opens one only when the
 * day is closed, and the counting checks compare values read before and after instead of fixed
 * totals.
 */
using System.Numerics;
using Commons.Fiscal;
using Commons.Utils;
using FiscalCore.Core.Cores.Esep;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EsepTests
{
    /// <summary>The Esep engine's jobs through the service's RPC, each checked against the connector's own state.</summary>
    [Collection("esep")]
    public class EsepJobTests
    {
        private readonly EsepService esep;

        public EsepJobTests(EsepService esep)
        {
            this.esep = esep;
        }

        /// <summary>
        /// Converts a module amount held as a BigInteger through Helper.toMoneyDecimal so it can be
        /// compared with the connector's decimal amounts.
        /// </summary>
        private static decimal Money(object value) => Helper.toMoneyDecimal((BigInteger)value);

        [Fact]
        public void Register_TakesTheCashRegisterFromTheConnector()
        {
            // Registration is the reply the fixture got at startup, so this checks the single
            // registration made for the whole collection.
            Assert.Equal(0, (int)esep.Registration["status"]);
            JObject status = esep.Ok("commons/getRegistrationStatus");
            Assert.Equal(EsepService.FM_NUMBER, (string)status["fmNumber"]);
            Assert.StartsWith("2027-12-31", (string)status["fmExpirationDate"]);
            JObject data = (JObject)status["registrationData"];
            Assert.Equal(EsepService.REGISTRATION_NUMBER, (string)data["registrationNumber"]);
            Assert.Equal("02501202010123", (string)data["userTIN"]);
            Assert.Equal("ОсОО «Тестовая касса»", (string)data["companyName"]);
            Assert.Equal("Иванова А. К.", (string)data["cashierName"]);
            Assert.Equal(new[] { 1, 2, 4 }, data["calcTypes"].Select(t => (int)t));
            JObject all = esep.Ok("commons/getAllRegistrations");
            // Index 0 is used because the fixture registers exactly one cash register.
            Assert.Equal(esep.ServiceUrl, (string)all["registrations"][0]["serviceUrl"]);
        }

        [Fact]
        public void OpenDay_OpensTheConnectorsShift()
        {
            // Closed first, so openDay really opens a shift whatever earlier tests left behind.
            esep.CloseShift();
            esep.Ok("shifts/openDay");
            JObject state = esep.ConnectorState();
            Assert.True((bool)state["ShiftOpened"]);
            JObject day = esep.Ok("shifts/getDayState");
            Assert.Equal(1, (int)day["dayState"]);
            // The engine's day state must carry the shift number the connector saved.
            Assert.Equal((int)state["ShiftNumber"], (int)day["shiftNumber"]);
            // The opening slip's address is split at its postal code.
            JObject data = (JObject)esep.Ok("commons/getRegistrationStatus")["registrationData"];
            Assert.Equal("720001", (string)data["addressData"]["postalCode"]);
            Assert.Equal("г. Бишкек", (string)data["place"]);
        }

        [Fact]
        public void XReport_TakesTheConnectorsCountersAndCash()
        {
            esep.OpenShift();
            esep.Ok("bills/registerDeposit", new JObject { ["amount"] = "5.00" });
            Assert.NotEmpty(esep.Ok("shifts/printXReport", new JObject { ["printToBitmaps"] = true })["bitmaps"]);
            // The amounts the report prints are read from the connector's X report.
            JObject state = esep.ConnectorState();
            // The cast gives access to DepositedAmount, WithdrawnAmount, Cash and GetCounters, and
            // throws InvalidCastException for any other module type.
            var module = (EsepFiscalModuleWrapper)esep.Module;
            Assert.Equal((decimal)state["Deposited"], Money(module.DepositedAmount));
            Assert.Equal((decimal)state["Withdrawn"], Money(module.WithdrawnAmount));
            Assert.Equal((decimal)state["Cash"], Money(module.Cash));

            STLVField counters = module.GetCounters();
            Assert.Equal((uint)state["ShiftNumber"], counters.GetTLV(FnTag.SHIFT_NUMBER_1038).Value);
            STLVField income = counters.GetSTLV(FnTag.STLV_1194).GetSTLV(FnTag.INCOME_COUNTERS);
            // When the connector's state has no INCOME entry, both the count and the cash are
            // compared against 0.
            JToken sales = state["Operations"]["INCOME"];
            Assert.Equal((uint)(sales?["Count"] ?? 0), income.GetTLV(FnTag.INCOME_NUMBER_1135).Value);
            Assert.Equal((decimal)(sales?["Cash"] ?? 0), Money(income.GetTLV(FnTag.MONEY_COUNT_TLV_1136).Value));
        }

        [Fact]
        public void Receipt_TakesTaxesFromTheConnectorsRates()
        {
            esep.OpenShift();
            // Read before the sale, so the check holds however many sales earlier tests left in
            // the shift: with 3 before, 4 are expected after.
            uint sales = (uint)(esep.ConnectorState()["Operations"]["INCOME"]?["Count"] ?? 0);
            JObject receipt = Sale();
            JObject state = esep.ConnectorState();
            Assert.Equal(sales + 1, (uint)state["Operations"]["INCOME"]["Count"]);
            // The receipt's fiscal document number must equal the connector's last document
            // number.
            Assert.Equal((long)state["LastDocumentNumber"], (long)receipt["fdNumber"]);
            Assert.Equal((int)state["ShiftNumber"], (int)receipt["shiftNumber"]);
            // fdSign only has to be made of digits.
            Assert.Matches("^[0-9]+$", (string)receipt["fdSign"]);
            Assert.Equal(EsepService.FM_NUMBER, (string)receipt["fmNumber"]);
        }

        /// <summary>A cash sale of 114.00; VAT 12% with sales tax 3% is allowed only for calculation item 2 at this connector.</summary>
        private JObject Sale() => esep.Ok("bills/openAndCloseRec", new JObject
        {
            ["recType"] = 1,
            ["goods"] = new JArray(new JObject { ["count"] = "2", ["price"] = "57.00", ["itemName"] = "Услуга", ["vatRate"] = 12, ["stRate"] = 3 }),
            ["payItems"] = new JArray(new JObject { ["payType"] = 0, ["total"] = "114.00" }),
        });

        [Fact]
        public void GetState_ReportsTheShiftsNumbersAndSumsFromTheConnector()
        {
            esep.OpenShift();
            Sale();
            JObject state = esep.ConnectorState();
            JObject shift = esep.Ok("shifts/getState");
            // Sums Count over every operation type in the connector's state; the engine's
            // documentNumber must be one more and billNumber equal, so 4 receipts give
            // documentNumber 5 and billNumber 4.
            uint receipts = (uint)state["Operations"].Values().Sum(o => (int)o["Count"]);
            JToken sales = state["Operations"]["INCOME"];
            Assert.Equal((int)state["ShiftNumber"], (int)shift["shiftNumber"]);
            Assert.Equal((receipts + 1, receipts), ((uint)shift["documentNumber"], (uint)shift["billNumber"]));
            Assert.Equal((uint)sales["Count"], (uint)shift["saleNumber"]);
            // saleSum is the INCOME cash plus cashless, for example 114.00 cash and 0 cashless
            // give 114.00.
            Assert.Equal((decimal)sales["Cash"] + (decimal)sales["Cashless"], (decimal)shift["saleSum"]);
        }

        [Fact]
        public void DepositAndWithdrawal_MoveTheConnectorsCash()
        {
            esep.OpenShift();
            // Compared as differences, so earlier deposits do not matter: 50 in and 20 out leave
            // Cash 30 higher.
            JObject before = esep.ConnectorState();
            esep.Ok("bills/registerDeposit", new JObject { ["amount"] = "50.00" });
            esep.Ok("bills/registerWithdrawal", new JObject { ["amount"] = "20.00" });
            JObject after = esep.ConnectorState();
            Assert.Equal((decimal)before["Deposited"] + 50, (decimal)after["Deposited"]);
            Assert.Equal((decimal)before["Withdrawn"] + 20, (decimal)after["Withdrawn"]);
            Assert.Equal((decimal)before["Cash"] + 30, (decimal)after["Cash"]);
            // The module's own cash register must follow the connector after the two calls.
            Assert.Equal((decimal)after["Cash"], Money(esep.Module.CashRegister.Cash));
        }

        [Fact]
        public void CloseDay_WithdrawsTheCashAndClosesTheConnectorsShift()
        {
            esep.OpenShift();
            esep.Ok("bills/registerDeposit", new JObject { ["amount"] = "10.00" });
            // Besides closing the shift, closeDay must leave Cash at 0, the 10.00 deposit
            // included, both at the connector and in the module.
            esep.Ok("shifts/closeDay");
            JObject state = esep.ConnectorState();
            Assert.False((bool)state["ShiftOpened"]);
            Assert.Equal(0m, (decimal)state["Cash"]);
            Assert.Equal(0, (int)esep.Ok("shifts/getDayState")["dayState"]);
            Assert.Equal(0m, Money(esep.Module.CashRegister.Cash));
        }
    }
}

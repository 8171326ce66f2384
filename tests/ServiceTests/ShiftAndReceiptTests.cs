/*
 * Tests that drive the shift, receipt and cash handlers through the shared Service fixture,
 * calling each handler with service.Run and wrapping state-changing calls in service.Licensed.
 * Because xUnit hands every test the same fixture, a test that depends on the shift first forces
 * it open or closed with service.Shift. Counters are read before and after with State() and
 * compared as differences, never as absolute values. Refusals arrive as RPCException carrying
 * Code, ExtCode and Message, which the tests match exactly or by fragment.
 */
using Commons.Utils;
using FiscalCore.Core.Commons;
using FiscalCore.Utils;
using Newtonsoft.Json.Linq;
using Xunit;
using static ServiceTests.Service;

namespace ServiceTests
{
    /// <summary>
    /// Shifts, receipts and cash operations of the fixture's Blank module: handler methods on the
    /// started core, behind the licence check.
    /// </summary>
    [Collection("service")]
    public class ShiftAndReceiptTests
    {
        /// <summary>
        /// Request body that asks only for a Bitmaps output, built once and passed to the report
        /// calls so that their replies carry a "bitmaps" array.
        /// </summary>
        private static readonly JObject bitmaps = Outputs("Bitmaps");
        private readonly Service service;

        /// <summary>
        /// xUnit injects the "service" collection's shared fixture here, so shift and counter state
        /// left by one test is what the next test starts from.
        /// </summary>
        public ShiftAndReceiptTests(Service service)
        {
            this.service = service;
        }

        /// <summary>
        /// Builds {"receiptOptions":{"outputs":[{"type":t},...]}}; for example, Outputs("Html")
        /// yields a single entry, and calling it with no types yields an empty outputs array.
        /// </summary>
        private static JObject Outputs(params string[] types) => new JObject { ["receiptOptions"] = new JObject { ["outputs"] = new JArray(types.Select(t => new JObject { ["type"] = t })) } };

        /// <summary>
        /// One good with count 1 priced at total, paid in full with payType 0 for the same total,
        /// so the payment equals the item sum and no change is due; the tests pass recType 1 for a
        /// sale and 2 for a return.
        /// </summary>
        private static JObject Receipt(int recType, string total) => new JObject
        {
            ["recType"] = recType,
            ["goods"] = new JArray(new JObject { ["itemName"] = "Хлеб", ["count"] = "1", ["price"] = total }),
            ["payItems"] = new JArray(new JObject { ["payType"] = 0, ["total"] = total }),
        };

        private JObject State() => service.Run(service.Shifts.GetState);

        /// <summary>
        /// Licensed takes an Action, so the reply is captured in a local; an RPCException from Run
        /// still propagates out of Sell, which the return tests rely on.
        /// </summary>
        private JObject Sell(JObject receipt)
        {
            JObject reply = null;
            service.Licensed(() => reply = service.Run(service.Bills.OpenAndCloseRec, receipt));
            return reply;
        }

        [Fact]
        public void Shift_state_names_the_module_and_its_counters()
        {
            // Ensures an open shift, which reports dayState 1 (a closed shift reports 0).
            service.Shift(true);
            JObject state = State();
            Assert.Equal(1, (int)state["dayState"]);
            Assert.Equal(service.FmNumber, (string)state["fmNumber"]);
            Assert.Equal(service.Module.RegistrationData.RegistrationNumber, (string)state["registrationNumber"]);
            // GetState and GetDayState must agree on the current shift number.
            Assert.Equal((uint)state["shiftNumber"], (uint)service.Run(service.Shifts.GetDayState)["shiftNumber"]);
        }

        [Fact]
        public void Opening_a_shift_starts_the_next_one()
        {
            // Closing the shift first keeps OpenDay from failing with SHIFT_ALREADY_OPENED; the
            // new shift's number is the old one plus one, e.g. 7 becomes 8.
            service.Shift(false);
            uint before = (uint)service.Run(service.Shifts.GetDayState)["shiftNumber"];
            service.Licensed(() => service.Run(service.Shifts.OpenDay));
            JObject day = service.Run(service.Shifts.GetDayState);
            Assert.Equal(1, (int)day["dayState"]);
            Assert.Equal(before + 1, (uint)day["shiftNumber"]);
        }

        [Fact]
        public void X_report_and_cashier_report_are_printed()
        {
            service.Shift(true);
            Assert.NotEmpty(service.Run(service.Shifts.PrintXReport, bitmaps)["bitmaps"]);
            Assert.NotEmpty(service.Run(service.Shifts.PrintCashierReport, bitmaps)["bitmaps"]);
        }

        [Fact]
        public void Closing_a_shift_prints_the_z_report()
        {
            service.Shift(true);
            // A sale within the shift gives the Z report a receipt to cover; it needs the shift
            // opened just above.
            Sell(Receipt(1, "10.00"));
            JObject closed = null;
            service.Licensed(() => closed = service.Run(service.Shifts.CloseDay, bitmaps));
            Assert.NotEmpty(closed["bitmaps"]);
            Assert.Equal(0, (int)service.Run(service.Shifts.GetDayState)["dayState"]);
            Assert.Contains("ОТЧЁТ О ЗАКРЫТИИ СМЕНЫ", service.Module.LastZReport.Text);
        }

        [Fact]
        public void Open_shift_refuses_a_second_opening_reregistration_and_closing_the_fm_and_a_closed_one_refuses_closing()
        {
            service.Shift(true);
            // A second OpenDay on an open shift fails with FORMAT_OR_LOGIC_ERROR and the
            // SHIFT_ALREADY_OPENED extended code.
            var error = Assert.Throws<RPCException>(() => service.Licensed(() => service.Run(service.Shifts.OpenDay)));
            Assert.Equal((FiscalErrorEnum.FORMAT_OR_LOGIC_ERROR, ShiftErrorCodesEnum.SHIFT_ALREADY_OPENED, "Смена уже открыта"), (error.Code, error.ExtCode, error.Message));
            // The same call succeeds when ignoreOpenShift is true, and the shift stays open.
            service.Licensed(() => service.Run(service.Shifts.OpenDay, new JObject { ["ignoreOpenShift"] = true }));

            // A re-registration under the current registration number with update reason 0, and
            // closing the FM, are both refused while the shift is open.
            JObject reregistration = Registration();
            reregistration["registrationNumber"] = service.Module.RegistrationData.RegistrationNumber;
            reregistration["updateReasons"] = new JArray(0);
            service.Refused(BLANK, "commons/register", reregistration, FiscalErrorEnum.ERR_FM_SETUP, "Смена должна быть закрыта");
            service.Refused(BLANK, "commons/closeFN", new JObject { ["fmNumber"] = service.FmNumber, ["cashierName"] = "Кассир" }, FiscalErrorEnum.FORMAT_OR_LOGIC_ERROR, "Смена должна быть закрыта");

            // With the shift closed, CloseDay fails with the not-open message.
            service.Shift(false);
            error = Assert.Throws<RPCException>(() => service.Licensed(() => service.Run(service.Shifts.CloseDay)));
            Assert.Equal("Смена не открыта", error.Message);
        }

        [Fact]
        public void Receipt_is_built_step_by_step_with_taxes_discount_and_cash_and_closed()
        {
            service.Shift(true);
            JObject before = State(), closed = null;
            service.Licensed(() =>
            {
                service.Run(service.Bills.OpenRec, new JObject { ["recType"] = 1 });
                // Count 2 at 100.00 comes to 200.00 against a stated total of 180.00; the receipt
                // html is then checked for -20.00, which is that gap.
                service.Run(service.Bills.PrintRecItem, new JObject { ["itemName"] = "Молоко", ["count"] = "2", ["price"] = "100.00", ["total"] = "180.00", ["vatNum"] = 1, ["stNum"] = 1 });
                service.Run(service.Bills.PrintRecDiscount, new JObject { ["title"] = "Скидка постоянного покупателя", ["amount"] = "0" });
                // 250.00 in cash against 180.00 gives 250 − 180 = 70.00 in change.
                service.Run(service.Bills.PrintRecItemPay, new JObject { ["payType"] = 0, ["total"] = "250.00" });
                closed = service.Run(service.Bills.CloseRec, Outputs("Html"));
            });
            Assert.Equal(service.FmNumber, (string)closed["fmNumber"]);
            Assert.False(string.IsNullOrEmpty((string)closed["fdSign"]));
            // 180.00 holds VAT 12% and sales tax 2%: 180 × 12 / 114 = 18.95 and 180 × 2 / 114 = 3.16; change 70.00.
            foreach (string text in new[] { "Молоко", "Скидка постоянного покупателя", "-20.00", "18.95", "3.16", "70.00" })
                Assert.Contains(text, (string)closed["html"]);

            JObject after = State();
            // The counters grow by one sale and by 180, the receipt total rather than the 250.00
            // tendered, for both saleSum and cashSum.
            Assert.Equal((uint)before["saleNumber"] + 1, (uint)after["saleNumber"]);
            Assert.Equal((decimal)before["saleSum"] + 180m, (decimal)after["saleSum"]);
            Assert.Equal((decimal)before["cashSum"] + 180m, (decimal)after["cashSum"]);
        }

        [Fact]
        public void Receipt_in_one_call_goes_to_paper_bitmaps_pdf_and_html()
        {
            int papers = service.Papers;
            JObject receipt = Receipt(1, "50.00");
            receipt.Merge(Outputs("Paper", "Bitmaps", "Pdf", "Html"));
            JObject closed = Sell(receipt);
            // Asking for a Paper output prints exactly one paper.
            Assert.Equal(papers + 1, service.Papers);
            Assert.NotEmpty(closed["bitmaps"]);
            // The pdf field is base64; its first four decoded bytes must be the PDF signature.
            Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(Convert.FromBase64String((string)closed["pdf"]), 0, 4));
            Assert.Contains("Хлеб", (string)closed["html"]);
        }

        [Fact]
        public void Return_with_its_source_document_is_registered()
        {
            JObject sale = Sell(Receipt(1, "30.00"));
            uint returns = (uint)State()["saleReturnNumber"];
            JObject refund = Receipt(2, "30.00");
            // The return points to its sale through the fdNumber and fmNumber from the sale's
            // reply, and it adds one to saleReturnNumber.
            refund["sourceFDNumber"] = sale["fdNumber"];
            refund["sourceFMNumber"] = sale["fmNumber"];
            Sell(refund);
            Assert.Equal(returns + 1, (uint)State()["saleReturnNumber"]);
        }

        [Fact]
        public void Return_without_source_data_asks_the_tray_app_and_is_refused_when_it_declines()
        {
            service.Ok(BLANK, "tray/getCurrentStatus");
            // The return without source data is expected to stay pending until the tray app
            // answers, so it runs on a worker task; Assert.Throws inside the task hands the
            // exception back through refused.Result.
            var refused = Task.Run(() => Assert.Throws<RPCException>(() => Sell(Receipt(2, "5.00"))));
            JToken request = null;
            // Polls the tray status for a request of type "return", sleeping 100 ms between tries,
            // for at most 100 tries, roughly 10 s.
            for (int i = 0; i < 100 && request == null; i++, Thread.Sleep(100))
                request = service.Ok(BLANK, "tray/getCurrentStatus")["requests"].FirstOrDefault(r => (string)r["type"] == "return");
            Assert.NotNull(request);
            // Declining with success false makes the pending sale fail; refused.Result waits for
            // the task and rethrows if the assertion inside it failed.
            service.Ok(BLANK, "tray/completeReturnDataRequest", new JObject { ["id"] = request["id"], ["success"] = false });
            Assert.Contains("чеков-оснований обязательны", refused.Result.Message);
        }

        [Fact]
        public void Empty_and_voided_receipts_are_not_closed()
        {
            service.Licensed(() =>
            {
                service.Run(service.Bills.OpenRec, new JObject { ["recType"] = 1 });
                // Closing a receipt with no items fails with ARGUMENT_EXCEPTION but leaves it
                // open, so the next step can add an item to it without reopening.
                var empty = Assert.Throws<RPCException>(() => service.Run(service.Bills.CloseRec));
                Assert.Equal(FiscalErrorEnum.ARGUMENT_EXCEPTION, empty.Code);

                service.Run(service.Bills.PrintRecItem, new JObject { ["itemName"] = "Хлеб", ["count"] = "1", ["price"] = "5.00" });
                // After the void, no receipt is open, so CloseRec reports that instead.
                service.Run(service.Bills.RecVoid);
                Assert.Equal("Чек не открыт", Assert.Throws<RPCException>(() => service.Run(service.Bills.CloseRec)).Message);
            });
        }

        [Fact]
        public void Cashless_payment_without_a_payment_system_is_refused()
        {
            // An executePayment request with an empty type is refused with PROCESS_ERROR when no
            // payment system is available.
            service.Refused(BLANK, "payments/executePayment", new JObject { ["fmNumber"] = service.FmNumber, ["type"] = "", ["amount"] = 10 },
                FiscalErrorEnum.PROCESS_ERROR, "Нет доступных платёжных систем");
        }

        [Fact]
        public void Deposits_and_withdrawals_move_the_cash_and_no_more_than_it_is_withdrawn()
        {
            service.Shift(true);
            decimal cash = (decimal)State()["cashSum"];
            service.Licensed(() =>
            {
                // Deposit 500.00 and withdrawal 200.00 give a net change of +300.00.
                service.Run(service.Bills.RegisterDeposit, new JObject { ["amount"] = "500.00" });
                service.Run(service.Bills.RegisterWithdrawal, new JObject { ["amount"] = "200.00" });
                Assert.Equal(cash + 300m, (decimal)State()["cashSum"]);
                // cash + 301.00 is 1.00 more than the drawer holds after the +300, so the
                // withdrawal is refused.
                Assert.Throws<RPCException>(() => service.Run(service.Bills.RegisterWithdrawal, new JObject { ["amount"] = (cash + 301m).ToString("0.00") }));
            });
            // The refused withdrawal left cashSum unchanged.
            Assert.Equal(cash + 300m, (decimal)State()["cashSum"]);
        }
    }
}

using System.Numerics;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FiscalTests.Core
{
    /// <summary>
    /// A shift run through the dispatcher as a till would run it; the cash register keeps the
    /// drawer's cash and the cash operations, the fiscal counters the shift's receipts.
    /// </summary>
    [Collection("BlankCore")]
    public class ShiftTests
    {
        private readonly BlankService service;

        public ShiftTests(BlankService service)
        {
            this.service = service;
        }

        private JObject Ok(string cmd, JObject body)
        {
            JObject reply = service.Call(cmd, body);
            Assert.True(reply.Value<int>("status") == 0, cmd + ": " + reply);
            return reply;
        }

        private JObject Sale(int recType, string price, string count, JArray payItems, JObject extra = null)
        {
            var body = new JObject
            {
                ["recType"] = recType,
                ["goods"] = new JArray(new JObject { ["itemName"] = "Товар", ["price"] = price, ["count"] = count }),
                ["payItems"] = payItems,
            };
            if (extra != null)
                body.Merge(extra);
            return Ok("bills/openAndCloseRec", body);
        }

        private static JObject Pay(int payType, string total, bool paid = false) => new JObject { ["payType"] = payType, ["total"] = total, ["paid"] = paid };

        [Fact]
        public void ShiftKeepsCountersAndDrawerCashFromOpenToClose()
        {
            var register = service.Module.CashRegister;
            Ok("shifts/closeDay", new JObject { ["ignoreClosedShift"] = true });
            BigInteger carried = register.Cash;
            uint shift = Ok("shifts/getDayState", new JObject()).Value<uint>("shiftNumber");

            Ok("shifts/openDay", new JObject());
            var day = Ok("shifts/getDayState", new JObject());
            Assert.Equal((1, shift + 1), (day.Value<int>("dayState"), day.Value<uint>("shiftNumber")));
            Assert.Equal("Смена уже открыта", service.Call("shifts/openDay", new JObject()).Value<string>("errorMessage"));

            // 2 x 150.50 paid with 400.00 cash: 99.00 change, 301.00 stays in the drawer.
            var first = Sale(1, "150.50", "2", new JArray(Pay(0, "400")));
            // 200.00 paid 50.00 in cash and 150.00 by card.
            Sale(1, "200", "1", new JArray(Pay(0, "50"), Pay(1, "150", true)));
            // A 100.00 cash return of the first sale pays out of the drawer.
            Sale(2, "100", "1", new JArray(Pay(0, "100")), new JObject
            {
                ["sourceFDNumber"] = first.Value<uint>("fdNumber"),
                ["sourceFMNumber"] = first.Value<string>("fmNumber"),
            });
            Ok("bills/registerDeposit", new JObject { ["amount"] = "500" });
            Ok("bills/registerWithdrawal", new JObject { ["amount"] = "200", ["withdrawPos"] = false });

            BigInteger drawer = carried + 30100 + 5000 - 10000 + 50000 - 20000;
            Assert.Equal(drawer, register.Cash);
            Assert.Equal((50000, 1, 20000, 1), ((int)register.DepositedAmount, register.DepositOperations, (int)register.WithdrawnAmount, register.WithdrawOperations));

            var state = Ok("shifts/getState", new JObject());
            Assert.Equal((1, shift + 1), (state.Value<int>("dayState"), state.Value<uint>("shiftNumber")));
            Assert.Equal((2, 501.00m), (state.Value<int>("saleNumber"), state.Value<decimal>("saleSum")));
            Assert.Equal((1, 100.00m), (state.Value<int>("saleReturnNumber"), state.Value<decimal>("saleReturnSum")));
            Assert.Equal((401.00m, 150.00m), (state.Value<decimal>("incomeSum"), state.Value<decimal>("cashlessSum")));
            Assert.Equal((decimal)drawer / 100, state.Value<decimal>("cashSum"));

            // A withdrawal above the drawer's cash is refused and changes nothing.
            var refused = service.Call("bills/registerWithdrawal", new JObject { ["amount"] = ((decimal)drawer / 100 + 0.01m).ToString(System.Globalization.CultureInfo.InvariantCulture), ["withdrawPos"] = false });
            Assert.Contains("Невозможно изъять", refused.Value<string>("errorMessage"));
            Assert.Equal((drawer, 1), (register.Cash, register.WithdrawOperations));

            // Closing zeroes the shift's cash operations; the drawer's cash carries into the next shift.
            Ok("shifts/closeDay", new JObject());
            Assert.Equal(0, Ok("shifts/getDayState", new JObject()).Value<int>("dayState"));
            Assert.Equal((drawer, 0, 0, 0, 0), (register.Cash, (int)register.DepositedAmount, register.DepositOperations, (int)register.WithdrawnAmount, register.WithdrawOperations));
            Assert.Equal("Смена не открыта", service.Call("shifts/closeDay", new JObject()).Value<string>("errorMessage"));

            // The first cash operation of a closed shift opens the next one.
            Ok("bills/registerDeposit", new JObject { ["amount"] = "10" });
            Assert.Equal(shift + 2, Ok("shifts/getDayState", new JObject()).Value<uint>("shiftNumber"));
            Assert.Equal(drawer + 1000, register.Cash);

            // With automatic withdrawal the close pays the whole drawer out.
            service.Module.Preferences.Set("autoWithdrawal", true);
            try
            {
                Ok("shifts/closeDay", new JObject());
            }
            finally
            {
                service.Module.Preferences.Remove("autoWithdrawal");
            }
            Assert.Equal(BigInteger.Zero, register.Cash);
        }

        [Fact]
        public void ReceiptOpensAClosedShiftButNoShiftOutlasts24Hours()
        {
            var preferences = service.Module.Preferences;
            long TwoDaysAgo() => global::Commons.Utils.Helper.toUnixTimestamp(DateTime.Now.AddDays(-2));
            var cash = new JArray(Pay(0, "10"));

            // The shift closed long ago: the receipt opens a new one.
            Ok("shifts/closeDay", new JObject { ["ignoreClosedShift"] = true });
            preferences.Set("lastShiftTime", TwoDaysAgo());
            uint shift = Ok("shifts/getDayState", new JObject()).Value<uint>("shiftNumber");
            Assert.Equal(shift + 1, Sale(1, "10", "1", cash).Value<uint>("shiftNumber"));

            // The open shift began two days ago: receipts and cash operations are refused until it is closed.
            preferences.Set("lastShiftTime", TwoDaysAgo());
            Assert.Contains("24 часа", service.Call("bills/openAndCloseRec", new JObject { ["recType"] = 1, ["goods"] = new JArray(new JObject { ["itemName"] = "Товар", ["price"] = "10", ["count"] = "1" }), ["payItems"] = cash }).Value<string>("errorMessage"));
            Assert.Contains("24 часа", service.Call("bills/registerDeposit", new JObject { ["amount"] = "10" }).Value<string>("errorMessage"));
            Ok("shifts/closeDay", new JObject());
            Assert.Equal(shift + 2, Sale(1, "10", "1", cash).Value<uint>("shiftNumber"));
        }
    }
}

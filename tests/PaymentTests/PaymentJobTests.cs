using Newtonsoft.Json.Linq;
using Xunit;

namespace PaymentTests
{
    /// <summary>
    /// Each payment type takes the card or QR payment of a receipt whose payment name is one of
    /// its names, and gives money back the ways it can: by the sale's transaction
    /// (payments/executeRefund, as an integration does) and by a return receipt of the sale.
    /// </summary>
    [Collection("payments")]
    public class PaymentJobTests
    {
        private readonly PaymentService s;

        public PaymentJobTests(PaymentService s)
        {
            this.s = s;
        }

        /// <summary>The receipt's one transaction: the payment system's, for the whole amount, its slip printed.</summary>
        private static JToken Paid(JObject receipt, string id, decimal amount, string slip = "RRN")
        {
            JToken transaction = Assert.Single(receipt["transactions"] ?? new JArray());
            Assert.Equal(id, (string)transaction["paymentSystemId"]);
            Assert.Equal(amount, (decimal)transaction["amount"]);
            Assert.Contains(slip, (string)receipt["html"]);
            return transaction;
        }

        /// <summary>
        /// A card receipt of 30.00 paid on the terminal; 5.00 of it refunded by its transaction
        /// and 12.00 by a return receipt (slip printed), each seen by the terminal.
        /// </summary>
        private void Terminal(string name, string id, string terminal, bool byTransaction = true)
        {
            s.Licensed(() =>
            {
                JObject sale = s.Sell(name, "30.00");
                JToken transaction = Paid(sale, id, 30m);
                int mark = s.Mark;
                if (byTransaction)
                {
                    JToken refund = s.Ok("payments/executeRefund", new JObject { ["transaction"] = transaction, ["amount"] = 5.00m })["result"];
                    Assert.Equal("Success", (string)refund["status"]);
                    Assert.True(s.StandInSaid($"[{terminal}] refund 5.00", mark), "the terminal refunded no 5.00");
                }
                JObject back = s.Sell(name, "12.00", sale);
                Assert.Equal(0, (int)back["status"]);
                Assert.Contains("RRN", (string)back["html"]);
                Assert.True(s.StandInSaid($"[{terminal}] refund 12.00", mark), "the terminal refunded no 12.00");
            });
        }

        /// <summary>A receipt of 30.00 paid by the customer's phone once the tray shows the QR.</summary>
        private void Qr(string name, string id, int offset, string slip)
        {
            s.Licensed(() =>
            {
                Task<JObject> customer = s.Customer(offset, "pay");
                JObject sale = s.Sell(name, "30.00");
                Assert.Equal("30.00", (string)customer.Result["paymentTotal"]);
                Paid(sale, id, 30m, slip);
            });
        }

        [Fact]
        public void Kicb() => Terminal("KICB", "kicb", "kicb");

        [Fact]
        public void MkassaAlsoPaysCashOutOfTheDrawer()
        {
            Terminal("МБанк карта", "mkassa", "mkassa");
            s.Licensed(() =>
            {
                int mark = s.Mark;
                s.Ok("bills/registerDeposit", new JObject { ["amount"] = "50.00" });
                s.Ok("bills/registerWithdrawal", new JObject { ["amount"] = "10.00", ["withdrawPos"] = true });
                Assert.True(s.StandInSaid("[mkassa] cashout 10.00 approved", mark));
            });
        }

        [Fact]
        public void Optima() => Terminal("Optima карта", "optima", "optima");

        [Fact]
        public void Kozen() => Terminal("Kozen", "kozen", "kozen");

        [Theory]
        [InlineData("PayMob", "paymob_web")]
        [InlineData("ЦКТ web", "cct_web")]
        public void PayMobWeb(string name, string id) => Terminal(name, id, "paymob_web");

        /// <summary>The Android POS over its web side (requests polled until the terminal is done); it refunds by receipt only.</summary>
        [Fact]
        public void PayMobPosOverWeb() => Terminal("ЦКТ", "cct", "paymob", byTransaction: false);

        /// <summary>Another fiscal service's payments handler takes the card; its transaction comes back as that service names it.</summary>
        [Fact]
        public void RenvoNexPeer()
        {
            s.Licensed(() =>
            {
                JObject sale = s.Sell("RenvoNex", "30.00");
                JToken transaction = Assert.Single(sale["transactions"]);
                Assert.Equal("RenvoNex", (string)transaction["title"]);
                Assert.Contains("RRN", (string)sale["html"]);
                int mark = s.Mark;
                Assert.Equal(0, (int)s.Sell("RenvoNex", "12.00", sale)["status"]);
                Assert.True(s.StandInSaid("[renvonex] refund 12.00", mark));
            });
        }

        [Fact]
        public void PosSoftOverWebSocket() => Terminal("PosSoft", "possoft", "possoft");

        /// <summary>The terminal keeps the sale open until the receipt is fiscalised, then gets its final (FIN).</summary>
        [Fact]
        public void VendotekOverTcp()
        {
            s.Licensed(() =>
            {
                int mark = s.Mark;
                Paid(s.Sell("Vendotek", "30.00"), "vendotek", 30m);
                Assert.True(s.StandInSaid("final (30.00)", mark));
            });
        }

        /// <summary>The three types of the external QR service share one code path.</summary>
        [Theory]
        [InlineData("Finik", "finik", "ID finik")]
        [InlineData("Optima QR", "optima_qr", "ID optima_qr")]
        [InlineData("Demir QR", "demir_qr", "ID demir_qr")]
        public void ExternalQr(string name, string id, string slip) => Qr(name, id, 0, slip);

        [Fact]
        public void MkassaQr() => Qr("МБанк QR", "mkassa_qr", 1, "МБанк QR");

        [Fact]
        public void ODengiQr() => Qr("О-Деньги", "odengi", 2, "Идентификатор О-Деньги");

        [Fact]
        public void OptimaQr2() => Qr("Optima QR2", "optima_qr2", 3, "ID Optima");

        [Fact]
        public void SlkQr() => Qr("SLK", "slk", 4, "ID SLK Bank");

        [Fact]
        public void ZeroPayQr() => Qr("Zero Pay", "zeropay", 5, "ID Zero Pay");

        /// <summary>Types that talk to a device here run up to it and say what is missing.</summary>
        [Theory]
        [InlineData("CPos", "Драйвер CPOS не установлен")]
        [InlineData("PayMob USB", "USB устройство не найдено")]
        public void DeviceTypesRunUpToTheirDevice(string name, string message)
        {
            s.Licensed(() => Assert.Contains(message, s.Declined(name, "30.00")));
        }
    }
}

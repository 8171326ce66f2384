using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PaymentTests
{
    /// <summary>
    /// The branches the payment jobs rest on: the provider declines or the customer rejects, nobody
    /// pays in time, the amount paid or refunded is not the one asked, the refund has no sale, no
    /// payment system has the payment name, the cashier chooses the system in the tray or aborts a
    /// waiting QR, a receipt is voided.
    /// </summary>
    [Collection("payments")]
    public class PaymentBranchTests
    {
        private readonly PaymentService s;

        public PaymentBranchTests(PaymentService s)
        {
            this.s = s;
        }

        /// <summary>The terminal declines (an amount of .13 tyiyn); the receipt is not closed and says why.</summary>
        [Theory]
        [InlineData("KICB", "kicb")]
        [InlineData("МБанк карта", "mkassa")]
        [InlineData("Optima карта", "optima")]
        [InlineData("Kozen", "kozen")]
        [InlineData("PayMob", "paymob_web")]
        [InlineData("ЦКТ", "paymob")]
        [InlineData("RenvoNex", "renvonex")]
        [InlineData("PosSoft", "possoft")]
        [InlineData("Vendotek", "vendotek")]
        public void TerminalDeclines(string name, string terminal)
        {
            s.Licensed(() =>
            {
                int mark = s.Mark;
                Assert.Contains("Отказано банком: сумма 8.13 отклонена", s.Declined(name, "8.13"));
                Assert.True(s.StandInSaid($"[{terminal}] sale 8.13 declined", mark));
            });
        }

        /// <summary>The customer rejects the QR on the phone; the receipt is not closed.</summary>
        [Theory]
        [InlineData("Finik", 0, "Отклонено плательщиком")]
        [InlineData("МБанк QR", 1, "МБанк QR вернул статус")]
        [InlineData("О-Деньги", 2, "О-Деньги вернул статус")]
        [InlineData("Optima QR2", 3, "Optima вернул статус")]
        [InlineData("SLK", 4, "SLK Bank вернул статус")]
        [InlineData("Zero Pay", 5, "Zero Pay вернул статус")]
        public void CustomerRejectsTheQr(string name, int offset, string message)
        {
            s.Licensed(() =>
            {
                Task<JObject> customer = s.Customer(offset, "cancel");
                Assert.Contains(message, s.Declined(name, "9.00"));
                customer.Wait();
            });
        }

        /// <summary>Nobody pays within the payment timeout (3 s): the receipt is refused and the QR withdrawn.</summary>
        [Fact]
        public void NobodyPaysInTime()
        {
            s.Licensed(() =>
            {
                Assert.Contains("Таймаут ожидания оплаты", s.Declined("Finik 3 сек", "5.00"));
                Assert.Equal(HttpStatusCode.NotFound, s.Phone(0, "pay"));
            });
        }

        /// <summary>
        /// SLK refuses a payment of another amount; the external QR service does not take a part
        /// payment as paid; a terminal that refunds whole payments only refuses a part.
        /// </summary>
        [Fact]
        public void AmountMismatch()
        {
            s.Licensed(() =>
            {
                Task<JObject> customer = s.Customer(4, "pay", "?amount=20.00");
                Assert.Contains("Сумма оплаты 20.00 не совпадает с суммой счёта 21.00", s.Declined("SLK", "21.00"));
                customer.Wait();

                customer = s.Customer(0, "pay", "?amount=20.00");
                Assert.Contains("Таймаут ожидания оплаты", s.Declined("Finik 3 сек", "21.00"));
                customer.Wait();

                JObject sale = s.Sell("ЦКТ полный", "30.00");
                Assert.Equal(0, (int)sale["status"]);
                Assert.Contains("полная отмена суммы, сумма для отмены должна быть 30.00", s.Declined("ЦКТ полный", "12.00", sale));
            });
        }

        /// <summary>
        /// A return of a receipt the terminal never paid (the registration report, FD 1) is
        /// refused: the service finds no sale of it, or (PayMob POS) the terminal does not.
        /// </summary>
        [Theory]
        [InlineData("KICB", "не найдена транзакция для ФД 1")]
        [InlineData("МБанк карта", "не найдена транзакция для ФД 1")]
        [InlineData("Optima карта", "не найдена транзакция для ФД 1")]
        [InlineData("Kozen", "не найдена транзакция для ФД 1")]
        [InlineData("PayMob", "не найдена транзакция для ФД 1")]
        [InlineData("ЦКТ", "Исходная операция не найдена")]
        [InlineData("RenvoNex", "не найдена транзакция для ФД 1")]
        [InlineData("PosSoft", "не найдена транзакция для ФД 1")]
        public void RefundOfAnUnknownSale(string name, string message)
        {
            s.Licensed(() =>
            {
                string refused = s.Declined(name, "7.00", new JObject { ["fdNumber"] = 1 });
                Assert.StartsWith("Невозможно вернуть безналичными, выполните возврат наличными.", refused);
                Assert.Contains(message, refused);
            });
        }

        /// <summary>
        /// A payment name no system has: the receipt closes without a payment system, and a
        /// stand-alone payment under it is refused.
        /// </summary>
        [Fact]
        public void NoPaymentSystemHasThePaymentName()
        {
            s.Licensed(() =>
            {
                JObject receipt = s.Sell("Элкарт", "7.00");
                Assert.Equal(0, (int)receipt["status"]);
                Assert.Null(receipt["transactions"]);
                Assert.Contains("Платёжная система 'Элкарт' не найдена", s.Refused("payments/executePayment", new JObject { ["type"] = "Элкарт", ["amount"] = 7.00m }));
            });
        }

        /// <summary>
        /// A cashless item without a payment name: the tray asks the cashier for the system,
        /// then shows the chosen QR (name, link, picture, total) until the customer pays; the
        /// receipt carries the payment.
        /// </summary>
        [Fact]
        public void TrayChooserThenQrPopup()
        {
            s.Licensed(() =>
            {
                Task<JObject> receipt = Task.Run(() => s.Sell(null, "10.00"));
                JToken request = null;
                for (int i = 0; request == null; i++, Thread.Sleep(100))
                {
                    Assert.True(i < 100, "no chooser request");
                    request = s.Ok("tray/getCurrentStatus")["requests"].FirstOrDefault(r => (string)r["type"] == "choose");
                }
                JObject chooser = s.Ok("tray/getChooserRequest", new JObject { ["id"] = request["id"] });
                Assert.Equal(s.Systems.Select(p => (string)p["id"]), chooser["options"].Select(o => (string)o["id"]));
                Task<JObject> customer = s.Customer(0, "pay");
                s.Ok("tray/completeChooseRequest", new JObject { ["id"] = request["id"], ["result"] = "finik" });

                JObject popup = customer.Result;
                Assert.Equal("Finik", (string)popup["paymentQrName"]);
                Assert.StartsWith(s.Url(0, "/_test/pay/"), (string)popup["paymentQrData"]);
                Assert.Equal("10.00", (string)popup["paymentTotal"]);
                Assert.NotEmpty((string)popup["paymentQr"]);
                Assert.Equal("finik", (string)Assert.Single(receipt.Result["transactions"])["paymentSystemId"]);
                Assert.Null(s.Ok("tray/getCurrentPaymentQr")["paymentQrName"]);
            });
        }

        /// <summary>The cashier aborts a waiting QR from the tray: the receipt is refused, the popup and the invoice withdrawn.</summary>
        [Fact]
        public void AbortWhileTheQrWaits()
        {
            s.Licensed(() =>
            {
                Task<string> refused = Task.Run(() => s.Declined("О-Деньги", "11.00"));
                for (int i = 0; s.Ok("tray/getCurrentPaymentQr")["paymentQrName"] == null; i++, Thread.Sleep(100))
                    Assert.True(i < 100, "no QR popup");
                JObject status = s.Ok("tray/getCurrentStatus");
                Assert.True((bool)status["posRequestInProgress"] && (bool)status["posRequestCanAbort"]);
                s.Ok("bills/abortPosAction");
                Assert.Contains("Операция отменена", refused.Result);
                Assert.Null(s.Ok("tray/getCurrentPaymentQr")["paymentQrName"]);
                Assert.Equal(HttpStatusCode.NotFound, s.Phone(2, "pay"));
            });
        }

        /// <summary>Voiding a receipt that took no payment leaves the terminal's earlier, fiscalised payment alone.</summary>
        [Fact]
        public void VoidingAReceiptReversesNoEarlierPayment()
        {
            s.Licensed(() =>
            {
                JObject sale = s.Sell("ЦКТ", "40.00");
                Assert.Equal(0, (int)sale["status"]);
                int mark = s.Mark;
                s.Ok("bills/openRec", new JObject { ["recType"] = 1 });
                s.Ok("bills/recVoid");
                Assert.False(s.StandInSaid("[paymob] reversal", mark));
                Assert.Equal(0, (int)s.Sell("ЦКТ", "40.00", sale)["status"]);
            });
        }

        /// <summary>A declined card sale leaves the terminal's earlier stand-alone payment alone.</summary>
        [Fact]
        public void DeclinedSaleReversesNoEarlierPayment()
        {
            s.Licensed(() =>
            {
                int mark = s.Mark;
                s.Ok("payments/executePayment", new JObject { ["type"] = "kicb", ["amount"] = 30.00m });
                Assert.True(s.StandInSaid("[kicb] sale 30.00 approved", mark));
                mark = s.Mark;
                s.Declined("KICB", "8.13");
                Assert.False(s.StandInSaid("[kicb] reversal", mark));
            });
        }

        /// <summary>
        /// At a shift close the PosSoft terminal stops answering (its payment timeout is 2 s) and
        /// the MBank terminal is out of reach, after a sale and a refund each tried there: the
        /// shift still closes, and both terminals settle at the next close.
        /// </summary>
        [Fact]
        public void SettlementMissedAtShiftCloseIsMadeAtTheNext()
        {
            int port = PaymentService.FreeRange(1);
            using var mute = new HttpListener();
            mute.Prefixes.Add($"http://{PaymentService.Loopback}:{port}/");
            mute.Start();
            var sockets = new List<System.Net.WebSockets.WebSocket>();
            _ = Task.Run(async () =>
            {
                while (mute.IsListening)
                    try { sockets.Add((await (await mute.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket); }
                    catch (Exception) { return; }
            });
            var systems = (JArray)s.Systems.DeepClone();
            foreach (JObject system in systems)
            {
                if ((string)system["id"] == "possoft")
                    (system["config"]["port"], system["paymentTimeoutInSeconds"]) = (port, 2);
                if ((string)system["id"] == "mkassa")
                    system["config"]["url"] = $"http://{PaymentService.Loopback}:1/api/";
            }
            var cash = new JObject
            {
                ["recType"] = 1, ["goods"] = new JArray(new JObject { ["itemName"] = "Хлеб", ["price"] = "10", ["count"] = "1" }),
                ["payItems"] = new JArray(new JObject { ["payType"] = 0, ["total"] = "10" }),
            };
            s.Licensed(() =>
            {
                JToken transaction = s.Sell("МБанк карта", "30.00")["transactions"][0];
                s.Ok("shifts/closeDay");
                s.Ok("config/setPaymentSystems", new JObject { ["paymentSystems"] = systems });
                try
                {
                    s.Ok("bills/openAndCloseRec", cash);
                    Assert.Contains("не отвечает", s.Declined("PosSoft", "30.00"));
                    Assert.Equal("Failed", (string)s.Ok("payments/executeRefund", new JObject { ["transaction"] = transaction, ["amount"] = 5.00m })["result"]["status"]);
                    s.Ok("shifts/closeDay");
                }
                finally
                {
                    s.Ok("config/setPaymentSystems", new JObject { ["paymentSystems"] = s.Systems });
                }
                s.Ok("bills/openAndCloseRec", cash);
                int mark = s.Mark;
                s.Ok("shifts/closeDay");
                Assert.True(s.StandInSaid("[possoft] shift", mark), "PosSoft did not settle");
                Assert.True(s.StandInSaid("[mkassa] shift", mark), "MBank did not settle");
            });
        }
    }
}

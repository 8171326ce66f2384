/*
 * Raises each tray prompt through real service requests, answers it through the Tray helper, and
 * reads the effect back from the service, a printer journal or the request's result. Requests the
 * tray must answer before they return are started with Begin, and the test later reads their
 * Result; requests that return at once go through Ok or Call. Every test opens a Tray and a
 * Service in using blocks and ends by asserting that Tray.ErrorBoxes is empty. The static helpers
 * build the JSON bodies and settings the tests send.
 */
using Commons.Utils;
using Newtonsoft.Json.Linq;
using RenvoNexTrayApp.Forms;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace TrayAppTests
{
    /// <summary>
    /// Each popup the service asks for, raised through the service's own code paths, shown by the
    /// tray app's poll loop and answered in it, with the answer's effect read back from the service.
    /// </summary>
    public class TrayJobTests
    {
        /// <summary>Two QR payment systems (mkassa_qr) on the Payments stand-in, with no default.</summary>
        internal static JObject QrSystems(int port) => new JObject
        {
            ["paymentSystems"] = new JObject
            {
                ["paymentSystems"] = new JArray(new[] { ("qr_a", "Первый QR"), ("qr_b", "Второй QR") }.Select(s => new JObject
                {
                    ["id"] = s.Item1, ["type"] = "mkassa_qr", ["enabled"] = true, ["title"] = s.Item2, ["transactionCheckPeriodInSeconds"] = 1,
                    // The stand-in answers on 127.0.0.1 only.
                    ["config"] = new JObject { ["apiUrl"] = $"http://127.0.0.1:{port}/api/", ["apiKey"] = "k", ["branch"] = 1, ["login"] = "", ["password"] = "" },
                })),
            },
        };

        /// <summary>
        /// A one-line receipt: one item at "30.00" with count "1", paid by a single item of payType
        /// 0 totalling "30.00", so goods and payment agree. The tests pass 1 for a sale and 2 for
        /// the refund that follows it.
        /// </summary>
        internal static JObject Receipt(int recType) => new JObject
        {
            ["recType"] = recType,
            ["goods"] = new JArray(new JObject { ["itemName"] = "Хлеб", ["count"] = "1", ["price"] = "30.00", ["vatNum"] = 0, ["stNum"] = 0 }),
            ["payItems"] = new JArray(new JObject { ["payType"] = 0, ["total"] = "30.00" }),
        };

        /// <summary>An ESC/POS printer on the network (esc_pos over TCP).</summary>
        private static JObject NetworkPrinter(int port) => new JObject
        {
            ["connectionMode"] = "tcp", ["tcpHost"] = "localhost", ["tcpPort"] = port,
            ["mode"] = "text", ["charset"] = "cp866", ["paperWidthMm"] = 78, ["paperFeedLn"] = 3, ["cutMode"] = "half",
        };

        /// <summary>
        /// An empty "type" names no payment system, and neither system is a default, so the service
        /// must ask which one to use.
        /// </summary>
        [Fact]
        public void ChosenPaymentSystemTakesThePayment()
        {
            // The same port goes into the systems' apiUrl and into StandIn, so the payment
            // requests reach the process started there.
            int port = FreePort();
            using (var tray = new Tray())
            using (var service = new Service(true, QrSystems(port)))
            {
                // StandIn is started after the service is built, before the payment request that
                // needs it.
                service.StandIn("Payments", port, "--mkassa-qr", port.ToString());
                service.Begin("payments/executePayment", new JObject { ["type"] = "", ["amount"] = "12.00" });

                // Clicking the button titled "Второй QR" selects qr_b.
                Tray.Click(Tray.Wait<ChooserDialog>(), "Второй QR");

                var qr = Tray.Wait<QRPopup>();
                // The popup's title ends with the chosen system's title, which shows the choice
                // reached the payment.
                Assert.EndsWith(": Второй QR", Tray.Run(() => qr.Text));
                Assert.Empty(Tray.ErrorBoxes);
            }
        }

        /// <summary>
        /// Naming "qr_a" directly skips the chooser, so the QR popup is the first thing raised.
        /// </summary>
        [Fact]
        public void QrPaymentShowsItsQrAndCancelAbortsIt()
        {
            int port = FreePort();
            using (var tray = new Tray())
            using (var service = new Service(true, QrSystems(port)))
            {
                service.StandIn("Payments", port, "--mkassa-qr", port.ToString());
                var payment = service.Begin("payments/executePayment", new JObject { ["type"] = "qr_a", ["amount"] = "12.00" });

                var qr = Tray.Wait<QRPopup>();
                // The QR content must point at the port the payment system was configured with.
                Assert.StartsWith($"http://127.0.0.1:{port}/", qr.Qr);
                // The price label must show the requested amount.
                Assert.Contains("12.00", Tray.TextOf(qr, "lblPrice"));
                // Sent to the port the payment came from, as the user the cashier's program logged in.
                Tray.Click(qr, "Назад");

                // Cancelling from the popup makes the payment fail with this message instead of
                // completing.
                Assert.Equal("Операция отменена", (string)payment.Result["errorMessage"]);
                Tray.WaitClosed(qr);
                Assert.Empty(Tray.ErrorBoxes);
            }
        }

        /// <summary>
        /// Nothing listens on the printer's port at first, so an immediate print fails and the tray
        /// offers a reprint.
        /// </summary>
        [Fact]
        public void FailedPrintPrintsAgainFromItsPopup()
        {
            int port = FreePort();
            using (var tray = new Tray())
            using (var service = new Service(false))
            {
                service.Restarting("config/setPrinterSettings", new JObject
                {
                    ["printerClass"] = "esc_pos", ["usePrintQueue"] = false, ["printToBitmaps"] = true,
                    ["printerConfig"] = NetworkPrinter(port),
                });
                // Call is used rather than Ok because this print is meant to fail; any non-zero
                // status counts as the failure.
                Assert.NotEqual(0, (int)service.Call("commons/printText", new JObject { ["text"] = "Повтор\tпечати", ["immediatePrint"] = true })["status"]);
                var popup = Tray.Wait<FailedPrintPopup>();

                // The "N" format gives 32 hex digits without hyphens, so each run writes its own
                // journal file in the temp folder.
                string journal = Path.Combine(Path.GetTempPath(), "tray-printer-" + Guid.NewGuid().ToString("N"));
                // The printer comes up only now, on the same port, so the popup's reprint is the
                // first print that can reach it.
                service.StandIn("EscPosPrinter", port, "--port", port.ToString(), "--journal", journal);
                Tray.Click(popup, "Печать");

                // Each journal line is one JSON entry. Matching the start and end of the text
                // leaves out of the check whatever the tab between the two words was printed as.
                Service.WaitUntil(() => File.Exists(journal) && File.ReadAllLines(journal).Select(JObject.Parse)
                    .Any(e => (string)e["type"] == "text" && ((string)e["text"]).StartsWith("Повтор") && ((string)e["text"]).EndsWith("печати")), "the printed text");
                File.Delete(journal);
                Assert.Empty(Tray.ErrorBoxes);
            }
        }

        /// <summary>
        /// A sale is made first so that the refund has a real fiscal document number to refer to.
        /// </summary>
        [Fact]
        public void ReturnDataEnteredInTheTrayCompletesTheReturn()
        {
            using (var tray = new Tray(enterReturnData: true))
            using (var service = new Service(true))
            {
                service.Ok("shifts/openDay");
                var sale = service.Ok("bills/openAndCloseRec", Receipt(1));
                var refund = service.Begin("bills/openAndCloseRec", Receipt(2));

                // The refund waits on this form until it is answered.
                var form = Tray.Wait<EnterReturnDataForm>();
                // The form comes prefilled with the service's FM number; only the FD number is
                // typed.
                Assert.Equal(service.FmNumber, Tray.TextOf(form, "txtFm"));
                // The FD number typed in is the one returned for the sale made above.
                Tray.Type(form, "txtFd", (string)sale["fdNumber"]);
                Tray.Click(form, "ОК");

                // The whole result is the failure message, so a non-zero status shows why the
                // refund failed.
                Assert.True((int)refund.Result["status"] == 0, refund.Result.ToString());
                Assert.Empty(Tray.ErrorBoxes);
            }
        }

        [Fact]
        public void ConfirmedDateTimeSetsTheServiceClock()
        {
            using (var tray = new Tray())
            using (var service = new Service(false))
            {
                // Internet time from a host with no time server: the engine's clock has no time.
                service.Restarting("config/setCoreSettings", new JObject { ["coreSettings"] = new JObject { ["useInternetTime"] = true, ["internetTimeServer"] = "localhost" } });
                // Any non-zero status counts as the failure that raises the date-time form.
                Assert.NotEqual(0, (int)service.Call("commons/getDateTime")["status"]);

                var form = Tray.Wait<InvalidDateTimeForm>();
                Tray.Click(form, "Подтвердить");
                Tray.WaitClosed(form);

                // After confirming, the service must answer getDateTime with a status Ok accepts.
                var now = Helper.parseDate((string)service.Ok("commons/getDateTime")["dateTime"]);
                // A one-minute margin either way allows for the time between the confirmation and
                // this read.
                Assert.InRange(now, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
                Assert.Empty(Tray.ErrorBoxes);
            }
        }

        /// <summary>
        /// With payouts enabled, the withdrawal asks a yes/no question instead of returning at
        /// once.
        /// </summary>
        [Fact]
        public void YesNoAnswerReachesTheWithdrawal()
        {
            // A terminal that pays out cash, so the service asks whether to withdraw through it.
            var terminal = new JObject
            {
                ["paymentSystems"] = new JObject
                {
                    ["paymentSystems"] = new JArray(new JObject
                    {
                        ["id"] = "terminal", ["type"] = "mkassa", ["enabled"] = true,
                        ["config"] = new JObject { ["url"] = "http://127.0.0.1:9/", ["usePayouts"] = true },
                    }),
                },
            };
            using (var tray = new Tray())
            using (var service = new Service(true, terminal))
            {
                service.Ok("shifts/openDay");
                // A deposit of 50.00 puts more cash in the drawer than the 20.00 withdrawn next.
                service.Ok("bills/registerDeposit", new JObject { ["amount"] = "50.00" });
                var withdrawal = service.Begin("bills/registerWithdrawal", new JObject { ["amount"] = "20.00" });

                // The predicate skips any RequestDialog that is not of type "yesno".
                var prompt = Tray.Wait<RequestDialog>(d => d.Type == "yesno");
                Tray.Click(prompt, "Нет");

                // "Нет" withdraws the cash from the drawer, without the terminal.
                Assert.True((int)withdrawal.Result["status"] == 0, withdrawal.Result.ToString());
                // The prompt must close once its answer has been used.
                Tray.WaitClosed(prompt);
                Assert.Empty(Tray.ErrorBoxes);
            }
        }

        /// <summary>
        /// The tray must show a balloon for the printer error once for each new
        /// currentPrinterIndex, not once per poll.
        /// </summary>
        [Fact]
        public void PrinterErrorIsShownOncePerNewIndex()
        {
            int port = FreePort();
            using (var tray = new Tray())
            using (var service = new Service(false))
            {
                // A network printer that is not there, behind the print queue.
                service.Restarting("config/setPrinterSettings", new JObject
                {
                    ["printerClass"] = "esc_pos", ["usePrintQueue"] = true,
                    ["printerConfig"] = NetworkPrinter(port),
                });
                // With the queue on, the print is only queued, so this request succeeds through Ok
                // even though no printer is there.
                service.Ok("commons/printText", new JObject { ["text"] = "В очередь" });
                // A currentPrinterIndex above zero means the queue has recorded an error.
                Service.WaitUntil(() => (int)service.Ok("tray/getCurrentStatus")["currentPrinterIndex"] > 0, "a printer error");
                string error = (string)service.Ok("tray/getCurrentStatus")["currentPrinterError"];
                // Several polls later the same index has still been shown once.
                Thread.Sleep(4000);
                // The balloon must match the status's error text exactly and appear once; all
                // balloons are listed in the failure message.
                Assert.True(Tray.Balloons.Count(b => b == error) == 1, string.Join(" | ", Tray.Balloons));
                Assert.Empty(Tray.ErrorBoxes);
            }
        }
    }
}

using Newtonsoft.Json.Linq;
using RenvoNexTrayApp.Forms;
using System.Linq;
using Xunit;

namespace TrayAppTests
{
    /// <summary>
    /// Each popup the service asks for, shown by the tray app's poll loop and answered in it, with the
    /// answer's effect read back from the service.
    /// </summary>
    public class TrayJobTests
    {
        /// <summary>Two QR payment systems on the Payments stand-in (mkassa_qr), with no default.</summary>
        internal static JObject QrSystems(int port) => new JObject
        {
            ["paymentSystems"] = new JObject
            {
                ["paymentSystems"] = new JArray(new[] { ("qr_a", "Первый QR"), ("qr_b", "Второй QR") }.Select(s => new JObject
                {
                    ["id"] = s.Item1, ["type"] = "mkassa_qr", ["enabled"] = true, ["title"] = s.Item2, ["transactionCheckPeriodInSeconds"] = 1,
                    ["config"] = new JObject { ["apiUrl"] = $"http://127.0.0.1:{port}/api/", ["apiKey"] = "k", ["branch"] = 1, ["login"] = "", ["password"] = "" },
                })),
            },
        };

        [Fact]
        public void ChosenPaymentSystemTakesThePayment()
        {
            int port = Service.FreePort();
            using (var tray = new Tray())
            using (var service = new Service(true, QrSystems(port)))
            {
                service.StandIn("Payments", port, "--mkassa-qr", port.ToString());
                var payment = service.Begin("payments/executePayment", new JObject { ["type"] = "", ["amount"] = "12.00" });

                var chooser = Tray.Wait<ChooserDialog>();
                Tray.Click(chooser, "Второй QR");

                // The chosen system shows its QR; the popup's Cancel ends the payment.
                QRPopup qr;
                try { qr = Tray.Wait<QRPopup>(); } catch (System.Exception e) { throw new System.Exception(e.Message + payment.Result + service.Log); }
                Assert.EndsWith("Второй QR", Tray.Run(() => qr.Text));
                Tray.Click(qr, "Назад");
                Assert.Contains("отменена", (string)payment.Result["errorMessage"]);
                Tray.WaitClosed(qr);
                Assert.Empty(Tray.ErrorBoxes);
            }
        }
    }
}

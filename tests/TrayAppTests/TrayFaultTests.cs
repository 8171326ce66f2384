/*
 * Fault-path tests: each opens a Tray, sometimes with a Service, causes a failure (no service
 * listening, the service disposed mid-request, or return-data entry switched off) and checks what
 * the tray shows. Every test also requires Tray.ErrorBoxes to stay empty, so no failure may
 * surface as an error box.
 */
using Newtonsoft.Json.Linq;
using RenvoNexTrayApp.Forms;
using System.Threading;
using Xunit;

namespace TrayAppTests
{
    /// <summary>The branches the poll loop and the dialogs check.</summary>
    public class TrayFaultTests
    {
        [Fact]
        public void DeadServiceMarksTheCoresOfflineWithoutErrorBoxes()
        {
            using (var tray = new Tray())
            {
                // No service runs in this test, so the pause only gives the tray's poll loop time
                // to try both cores and fail.
                Thread.Sleep(3500);
                // Both cores must be reported, in this order and joined by a single newline, for
                // the text to match exactly.
                Assert.Equal("localhost:4445: нет связи\nlocalhost:4447: нет связи", tray.TrayText);
                Assert.Empty(Tray.ErrorBoxes);
            }
        }

        [Fact]
        public void ChooserOfAStoppedServiceCloses()
        {
            using (var tray = new Tray())
            using (var service = new Service(false, TrayJobTests.QrSystems(FreePort())))
            {
                service.Begin("payments/executePayment", new JObject { ["type"] = "", ["amount"] = "12.00" });
                var chooser = Tray.Wait<ChooserDialog>();

                // The request went with the service: nothing is left to answer.
                service.Dispose();
                // The chooser must close by itself once the service that opened it is gone.
                Tray.WaitClosed(chooser, 10);
                Assert.Empty(Tray.ErrorBoxes);
            }
        }

        [Fact]
        public void ReturnDataIsDeclinedWhenTheSettingIsOff()
        {
            using (var tray = new Tray(enterReturnData: false))
            using (var service = new Service(true))
            {
                service.Ok("shifts/openDay");
                var refund = service.Begin("bills/openAndCloseRec", TrayJobTests.Receipt(2));

                // Declined at the first poll, long before the request's two minutes.
                Assert.True(refund.Wait(15000));
                // The decline comes back as the request's error message rather than as a tray
                // form.
                Assert.Contains("чеков-оснований обязательны", (string)refund.Result["errorMessage"]);
                // A null from Find shows that the return-data form never opened while the setting
                // was off.
                Assert.Null(Tray.Find<EnterReturnDataForm>());
                Assert.Empty(Tray.ErrorBoxes);
            }
        }
    }
}

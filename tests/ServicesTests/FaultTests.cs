/*
 * Tests on the shared ServiceHost fixture that stop the servers the background jobs call, feed
 * those jobs input they cannot use, or hold the update lock, then check the error text that
 * host.Refused returns or that a FiscalCoreException carries. Every test that stops a server
 * starts it again in a finally block, so later tests in the collection find it running. The
 * backlog test writes queue files straight to disk and soft-restarts the module so the queue
 * reloads them.
 */
using System.IO.Compression;
using System.Text;
using Commons.Utils;
using FiscalCore.Core.Reports;
using Newtonsoft.Json.Linq;
using Xunit;
using static ServicesTests.ServiceHost;

namespace ServicesTests
{
    /// <summary>
    /// What the jobs check when their server is down, answers what they can't use, or the service
    /// is busy.
    /// </summary>
    [Collection("services")]
    public class FaultTests
    {
        private readonly ServiceHost host;

        public FaultTests(ServiceHost host)
        {
            this.host = host;
        }

        /// <summary>
        /// JObject's copy constructor leaves the caller's body untouched and adds fmNumber to the
        /// copy.
        /// </summary>
        private JObject Fm(JObject body) => new JObject(body) { ["fmNumber"] = host.FmNumber };

        [Fact]
        public void Backup_without_its_server_and_a_restore_with_a_wrong_password_are_refused()
        {
            var registration = host.Module.RegistrationData;
            host.StopStandIn("backup");
            try
            {
                // With the backup server stopped, the refusal must name that server's host and
                // port, taken from Uri.Authority.
                Assert.Contains(new Uri(host.Url("backup")).Authority, host.Refused(CLOUD, "config/createBackup", Fm(new JObject())));
            }
            finally
            {
                host.StartStandIn("backup");
            }

            // The probe value is set before the failed restore, and it must still read "kept"
            // afterwards, so a wrong password leaves the settings alone.
            host.Module.Preferences.Set("backupProbe", "kept");
            Assert.Equal("Неверный пароль бэкапа", host.Refused(CLOUD, "config/restoreBackup", new JObject
            {
                ["password"] = "wrong", ["parentTin"] = registration.UserTIN, ["fmNumber"] = host.FmNumber, ["registrationNumber"] = registration.RegistrationNumber,
            }));
            Assert.Equal("kept", host.Module.Preferences.GetString("backupProbe", null));
        }

        [Fact]
        public void A_backlog_of_200_receipts_while_the_server_is_down_is_reported_to_the_tray_app()
        {
            string queue = host.ReceiptQueue();
            host.StopStandIn("receipts");
            try
            {
                // One sale while the receipts server is down leaves exactly one file in the queue
                // folder, which Single() requires.
                host.Sell("1.00");
                // 198 more left from an earlier run, which the queue loads when it starts again.
                JObject item = Parse(File.ReadAllText(Directory.GetFiles(queue).Single()));
                // Copies that file under consecutive ids until the folder holds 199 files; e.g. if
                // the first id is 41, ids 42 to 239 are written, and the sale below makes 200.
                for (int id = (int)item["id"] + 1; Directory.GetFiles(queue).Length < 199; id++)
                {
                    item["id"] = id;
                    File.WriteAllText(Path.Combine(queue, id.ToString()), item.ToString());
                }
                // The soft restart makes the queue load the written files; the status index is
                // read only after it.
                host.Module.SoftRestart();
                int index = (int)host.TrayStatus()["billQueueStatusIndex"];

                host.Sell("1.00");
                JObject status = host.TrayStatus();
                // The 200th receipt advances the status index by one and brings the backlog
                // message.
                Assert.Equal(index + 1, (int)status["billQueueStatusIndex"]);
                Assert.Contains("составляет 200 чеков", (string)status["currentBillQueueError"]);
            }
            finally
            {
                // Deleting the whole folder and soft-restarting again leaves the queue empty for
                // later tests, before the receipts server comes back.
                Directory.Delete(queue, true);
                host.Module.SoftRestart();
                host.StartStandIn("receipts");
            }
        }

        [Fact]
        public void Sending_without_the_sender_and_a_document_without_a_printed_copy_are_refused()
        {
            long fdNumber = (long)host.Sell("5.00")["fdNumber"];
            // The shift's opening is archived without a printed copy.
            var opening = host.Module.ReportsDbHandler.GetDocuments(DateTime.Now.AddYears(-1), DateTime.Now.AddDays(1), HistoricalDocumentType.OPEN_SHIFT_REPORT).Last();
            // The shift-opening document has no printed form, so sending it is refused even while
            // the sender is running.
            Assert.Equal("Документ не содержит печатной формы", host.Refused(CLOUD, "reports/sendDocument", Fm(new JObject { ["docId"] = opening.DocId, ["email"] = "buyer@example.com" })));

            host.StopStandIn("sender");
            try
            {
                // With the sender stopped, the refusal must name its host and port.
                Assert.Contains(new Uri(host.Url("sender")).Authority, host.Refused(CLOUD, "reports/sendDocument", Fm(new JObject { ["docId"] = fdNumber, ["email"] = "buyer@example.com" })));
            }
            finally
            {
                host.StartStandIn("sender");
            }
        }

        [Fact]
        public void Update_check_and_install_refuse_what_they_cannot_use()
        {
            var updates = host.FiscalService.ServiceUpdateManager;
            string component = Path.Combine(host.Packages, "FiscalService");
            // Removing the component's package folder leaves the update server with nothing to
            // offer.
            if (Directory.Exists(component))
                Directory.Delete(component, true);
            // The server has no package, then one whose version is no version.
            Assert.Equal("Нет обновлений для FiscalService", Assert.Throws<FiscalCoreException>(() => updates.CheckForUpdates()).Message);
            host.Package("latest", "bad");
            Assert.StartsWith("Неверный ответ сервера обновлений", Assert.Throws<FiscalCoreException>(() => updates.CheckForUpdates()).Message);
            // The unparseable package is removed again so the later checks do not see it.
            Directory.Delete(component, true);

            host.StopStandIn("updates");
            try
            {
                Assert.StartsWith("Сервер обновлений недоступен", Assert.Throws<FiscalCoreException>(() => updates.CheckForUpdates()).Message);
            }
            finally
            {
                host.StartStandIn("updates");
            }

            // A package that is no zip, or has no updater.
            Assert.StartsWith("Файл обновления не является архивом zip", Assert.Throws<FiscalCoreException>(() => updates.UnpackUpdate("broken.zip", Encoding.UTF8.GetBytes("not a zip"))).Message);
            var empty = new MemoryStream();
            // Disposing the archive, with leaveOpen true, writes an empty but valid zip into the
            // stream, so the refusal comes from the missing updater rather than the format.
            new ZipArchive(empty, ZipArchiveMode.Create, true).Dispose();
            Assert.Equal("В пакете обновления нет updater/ExecuteUpdate.exe", Assert.Throws<FiscalCoreException>(() => updates.UnpackUpdate("empty.zip", empty.ToArray())).Message);

            // Another update (or a restore) holds the update lock.
            var token = new object();
            // RegisterUpdateBegin returns true once the lock is taken; InstallUpdate is then
            // refused, and RegisterUpdateEnd in finally releases the lock.
            Assert.True(host.FiscalService.RegisterUpdateBegin(false, token));
            try
            {
                Assert.Equal("Сервис уже обновляется, ожидайте", Assert.Throws<FiscalCoreException>(() => updates.InstallUpdate(host.Base, false)).Message);
            }
            finally
            {
                host.FiscalService.RegisterUpdateEnd();
            }
        }
    }
}

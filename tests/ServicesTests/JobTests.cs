using System.Text;
using Commons.Utils;
using Newtonsoft.Json.Linq;
using Xunit;
using static ServicesTests.ServiceHost;

namespace ServicesTests
{
    /// <summary>
    /// Each background job of the service once, through the service and its stand-in: backup and
    /// restore, receipt upload, sending a receipt, internet time, updates.
    /// </summary>
    [Collection("services")]
    public class JobTests
    {
        private readonly ServiceHost host;

        public JobTests(ServiceHost host)
        {
            this.host = host;
        }

        private JObject Fm(JObject body = null)
        {
            body ??= new JObject();
            body["fmNumber"] = host.FmNumber;
            return body;
        }

        /// <summary>The backups the stand-in keeps, newest first.</summary>
        private JObject[] Backups() => Directory.GetFiles(Path.Combine(host.Base, "stand-ins", "backup"), "*.json")
            .Select(f => Parse(File.ReadAllText(f))).OrderByDescending(b => (string)b["received"]).ToArray();

        /// <summary>A file of a backup's tree, by its path under data/.</summary>
        private static string BackupFile(JObject backup, params string[] path)
        {
            JToken node = backup;
            foreach (string name in path)
                node = node["data"].Single(n => (string)n["name"] == name);
            return Encoding.UTF8.GetString(Convert.FromBase64String((string)node["data"]));
        }

        [Fact]
        public void Backup_is_made_after_registration_and_on_demand_and_a_restore_brings_the_data_back()
        {
            var registration = host.Module.RegistrationData;
            string moduleSettings = "FiscalCorePreferences_CLOUD_" + host.FmNumber;
            // Registering the module made the first backup (automatic backups are on by default).
            JObject first = Backups().Single();
            Assert.Equal((host.FmNumber, registration.RegistrationNumber, registration.UserTIN), ((string)first["fmNumber"], (string)first["registrationNumber"], (string)first["parentTin"]));
            Assert.Contains(registration.RegistrationNumber, BackupFile(first, "settings", moduleSettings, "registrationData.json"));

            // The configuration app's backup replaces it and holds the module's settings as they are now.
            host.Module.Preferences.Set("backupProbe", "saved");
            string uuid = (string)host.Ok(CLOUD, "config/createBackup", Fm())["uuid"];
            JObject backup = Backups().Single();
            Assert.Equal(uuid, (string)backup["uuid"]);
            Assert.Contains("saved", BackupFile(backup, "settings", moduleSettings, "settings.json"));

            // The data changes and loses the registration; the restore brings both back after the restart.
            host.Module.Preferences.Set("backupProbe", "changed");
            string registrationFile = Path.Combine(FiscalCore.Core.FiscalCore.DATA_FOLDER, "settings", moduleSettings, "registrationData.json");
            File.Delete(registrationFile);
            var before = host.Core();
            host.Ok(CLOUD, "config/restoreBackup", new JObject
            {
                ["password"] = BACKUP_PASSWORD, ["parentTin"] = registration.UserTIN, ["fmNumber"] = host.FmNumber, ["registrationNumber"] = registration.RegistrationNumber,
            });
            host.WaitRestarted(before);
            Assert.Equal("saved", host.Module.Preferences.GetString("backupProbe", null));
            Assert.Equal(registration.RegistrationNumber, host.Module.RegistrationData.RegistrationNumber);
            // What was there before the restore is kept beside the data folder.
            Assert.NotEmpty(Directory.GetDirectories(host.Base, "_data_*"));
        }

        [Fact]
        public void Closed_receipt_is_uploaded_and_sent_again_after_the_server_refused_it()
        {
            var registration = host.Module.RegistrationData;
            string uploads = host.Url("receipts") + $"BackSLK/hs/Sales/Put/{registration.UserTIN}/{host.FmNumber}/{registration.RegistrationNumber}";
            string queue = host.ReceiptQueue();
            host.StartStandIn("receipts", "--receipts-refuse", "1");

            long fdNumber = (long)host.Sell("25.00")["fdNumber"];
            // The server refuses the first upload: the receipt waits in the queue on disk.
            Thread.Sleep(2000);
            Assert.Single(Directory.GetFiles(queue));
            Assert.DoesNotContain(host.Kept(uploads), r => (long)r["response"]["fdNumber"] == fdNumber);

            // The queue's next pass (30 s later) sends it, and it leaves the queue.
            Until(() => host.Kept(uploads).Any(r => (long)r["response"]["fdNumber"] == fdNumber), "the receipt was not sent again", 60);
            JObject sent = (JObject)host.Kept(uploads).Single(r => (long)r["response"]["fdNumber"] == fdNumber);
            Assert.Equal((host.FmNumber, registration.UserTIN), ((string)sent["response"]["fmNumber"], (string)sent["response"]["tin"]));
            Until(() => Directory.GetFiles(queue).Length == 0, "the sent receipt stayed in the queue");
            // The internal upload is for production networks only; the Cloud stand-in is a test one.
            Assert.Empty(host.Kept(host.Url("receipts") + "v1/receipts"));
        }

        [Fact]
        public void Receipt_is_sent_by_email_when_sold_and_by_sms_from_the_archive()
        {
            string sender = host.Url("sender") + "sendDocument";
            Assert.Contains("Некорректный email", host.Refused(CLOUD, "commons/validateUserData", Fm(new JObject { ["email"] = "buyer.example.com" })));
            host.Ok(CLOUD, "commons/validateUserData", Fm(new JObject { ["email"] = "buyer@example.com", ["phone"] = "+996 (555) 12-34-56" }));

            int before = host.Kept(sender).Count;
            long fdNumber = (long)host.Sell("30.00", new JObject { ["outputs"] = new JArray(), ["email"] = "buyer@example.com" })["fdNumber"];
            JObject mail = (JObject)host.Kept(sender).Last();
            Assert.Equal(before + 1, host.Kept(sender).Count);
            Assert.Equal(("buyer@example.com", "html"), ((string)mail["email"], (string)mail["format"]));
            Assert.Contains("30.00", (string)mail["document"]);

            host.Ok(CLOUD, "reports/sendDocument", Fm(new JObject { ["docId"] = fdNumber, ["phone"] = "+996555123456" }));
            JObject sms = (JObject)host.Kept(sender).Last();
            Assert.Equal(("+996555123456", "pdf"), ((string)sms["phone"], (string)sms["format"]));
            Assert.Contains("#" + fdNumber, (string)sms["title"]);
        }

        [Fact]
        public void Internet_time_follows_the_ntp_server_and_a_failing_sync_raises_the_flag_that_a_set_time_clears()
        {
            // The SmartCard engine keeps the NTP server's time, here an hour ahead of this machine.
            host.StartStandIn("ntp", "--ntp-offset", "3600");
            DateTime synced = Helper.parseDate((string)host.Ok(SMART_CARD, "config/synchronizeTime")["dateTime"]);
            Assert.InRange(synced - DateTime.Now, TimeSpan.FromMinutes(59), TimeSpan.FromMinutes(61));
            Assert.False((bool)host.TrayStatus()["invalidDateTime"]);

            // Without the server the restarted engine has no time: after two failed syncs the tray app is told.
            host.StopStandIn("ntp");
            try
            {
                var before = host.Core();
                host.Ok(SMART_CARD, "commons/restart");
                host.WaitRestarted(before);
                Until(() => (bool)host.TrayStatus()["invalidDateTime"], "the invalid date flag was not raised");
                Assert.Contains("точного времени", host.Refused(SMART_CARD, "commons/getDateTime"));

                // The time typed into the tray app's form clears the flag and runs on from there.
                host.Ok(SMART_CARD, "config/setDateTime", new JObject { ["dateTime"] = "01.06.2030 12:00:00" });
                Assert.False((bool)host.TrayStatus()["invalidDateTime"]);
                Assert.InRange(Helper.parseDate((string)host.Ok(SMART_CARD, "commons/getDateTime")["dateTime"]), new DateTime(2030, 6, 1, 12, 0, 0), new DateTime(2030, 6, 1, 12, 1, 0));
            }
            finally
            {
                host.StartStandIn("ntp");
            }
        }

        [Fact]
        public async Task Newer_package_is_found_downloaded_and_installed_while_requests_wait()
        {
            var updates = host.FiscalService.ServiceUpdateManager;
            host.Package("0.1", "old");
            Assert.Null(updates.CheckForUpdates());

            host.Package("999.0", "new");
            var update = updates.CheckForUpdates();
            Assert.Equal(("FiscalService", "999.0"), (update.Component, update.Version));
            string folder = updates.DownloadUpdate(update);

            // While the updater runs the service refuses requests; then it restarts on the new files.
            var before = host.Core();
            var install = Task.Run(() => updates.InstallUpdate(folder, false));
            string refusal = null;
            while (refusal == null && !install.IsCompleted)
            {
                JObject reply = host.Call(CLOUD, "commons/getVersion");
                refusal = (int)reply["status"] == 0 ? null : (string)reply["errorMessage"];
            }
            await install;
            Assert.Equal("Сервис в процессе обновления, ожидайте", refusal);
            Assert.Equal("new", File.ReadAllText(Path.Combine(host.Base, "tools", "update-probe.txt")));
            Assert.Contains("Copying files...", File.ReadAllText(Path.Combine(host.Base, "log", "update_log.txt")));
            host.WaitRestarted(before);
        }
    }
}

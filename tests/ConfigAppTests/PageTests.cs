/*
 * Drives the main window's settings pages end to end against the service. Each test loads a page
 * or opens its dialog, sets controls by name, fires the page's button and checks the reply. It
 * then reads the stored value back through the service's get endpoints or from its files under
 * app.Base. Pages counts files under receipts to see whether the virtual printer produced output.
 * Printed asks the service for printer data of the current module. Tests that change the printer
 * class, the core time server or the service settings undo them in finally through Restarting,
 * since those saves restart the service.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using FiscalConfigurationApp;
using FiscalConfigurationApp.Dialogs;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ConfigAppTests
{
    /// <summary>
    /// The main window's pages read from and saved to the service as a user would: fields set,
    /// the page's button pressed, then what the service keeps or does with it.
    /// </summary>
    [Collection("app")]
    public class PageTests
    {
        private readonly App app;
        private readonly MainForm main;

        public PageTests(App app)
        {
            this.app = app;
            main = app.Main;
        }

        /// <summary>
        /// Reads a member of the shared main window by its name.
        /// </summary>
        private T Control<T>(string name) => app.Get<T>(main, name);

        /// <summary>
        /// Counts every file under receipts, recursively. The result is 0 while the folder does not
        /// exist yet.
        /// </summary>
        private int Pages => Directory.Exists(Path.Combine(app.Base, "receipts")) ? Directory.GetFiles(Path.Combine(app.Base, "receipts"), "*", SearchOption.AllDirectories).Length : 0;

        /// <summary>
        /// Asks the service for the printer data named by request (here "logo") for the current
        /// module.
        /// </summary>
        private JObject Printed(string request) => app.Ok("config/getPrinterData", app.Fm(new JObject { ["request"] = request }));

        [Fact]
        public void ServicePageShowsVersionRegistrationAndLicence()
        {
            var status = Control<TextBox>("txtStatus");
            app.Fire(main, "btnGetServiceInfo_Click", true);
            // Both parts of the text are awaited, since the status box is filled after the click
            // returns.
            app.WaitUi(() => status.Text.Contains("Ядро: BLANK") && status.Text.Contains("Версия сервиса: "), "the service info");
            app.Fire(main, "btnReceiveRegistrationStatus_Click", true);
            app.WaitUi(() => status.Text.Contains("Номер ФМ: " + app.FmNumber) && status.Text.Contains("Зарегистрирован: да"), "the registration status");
            // The licence server is out of reach: the page says why the licence is not valid.
            app.Fire(main, "btnCheckLicense_Click", true);
            app.WaitUi(() => status.Text.StartsWith("Лицензия недействительна") && status.Text.Contains("Сервер лицензий: "), "the licence status");
        }

        /// <summary>Without the service's network profiles (its file is missing) the OFD server box offers nothing to set.</summary>
        [Fact]
        public void OfdServerBoxOffersOnlyTheServicesProfiles()
        {
            // The profiles file is renamed aside for this test only, and finally renames it back
            // even on failure.
            string profiles = Path.Combine(app.Base, "tools", "networkProfiles.KG.json");
            File.Move(profiles, profiles + ".off");
            // A second MainForm loads its profiles without the file. MainForm.Instance is set back
            // to the shared main afterwards.
            var form = app.Show(() => new MainForm("BLANK", "linux", string.Empty), false);
            try
            {
                app.Call(form, "LoadNetworkProfiles");
                var servers = app.Get<ComboBox>(form, "cmbOFDServer");
                Assert.Empty(app.Ui(() => servers.Items.Cast<object>().ToArray()));
            }
            finally
            {
                File.Move(profiles + ".off", profiles);
                app.Ui(() => form.Dispose());
                typeof(MainForm).GetProperty("Instance").SetValue(null, main);
            }
        }

        [Fact]
        public void RestartButtonRestartsTheService()
        {
            Assert.Equal("Сервис перезагружен.", app.Restarting(() => app.Fire(main, "btnRestartService_Click")));
        }

        [Fact]
        public void PrinterPageSavesTheClassTheServicePrintsWith()
        {
            app.Call(main, "LoadPrinterSettings");
            var classes = Control<ComboBox>("cmbPrinterClass");
            // The starting class is "bitmap", which finally restores.
            Assert.Equal("bitmap", app.Get<string>(app.Ui(() => classes.SelectedItem), "Class"));
            // The combo's items are objects with a Class member, so the "log" item is found by
            // that member.
            app.Ui(() => classes.SelectedItem = classes.Items.Cast<object>().Single(t => (string)App.Member(t, "Class") == "log"));
            // The copies control takes a decimal, hence 2m.
            app.Set(main, "txtReceiptCopies", "Value", 2m);
            try
            {
                Assert.Equal("Настройки принтера установлены.", app.Restarting(() => app.Fire(main, "btnSetPrinter_Click")));
                var printer = app.Ok("config/getPrinterSettings", app.Fm());
                Assert.Equal(("log", 2), ((string)printer["printerClass"], (int)printer["receiptCopies"]));
                // The self-test now goes to the log, not to the virtual printer's pages.
                int pages = Pages;
                app.Ok("commons/selfTest", app.Fm());
                // An unchanged page count after the self-test shows nothing was written to
                // receipts.
                Assert.Equal(pages, Pages);
            }
            finally
            {
                // Restores the class, copies and print queue to "bitmap", 0 and false.
                app.Restarting(() => app.Ok("config/setPrinterSettings", app.Fm(new JObject { ["printerClass"] = "bitmap", ["receiptCopies"] = 0, ["usePrintQueue"] = false })));
            }
        }

        [Fact]
        public void ShtrikhMPanelKeepsTheTopBaudRate()
        {
            var saved = app.Ui(() =>
            {
                // The panel is built, used and disposed inside a single call, without being shown.
                using (var panel = new FiscalConfigurationApp.Controls.ShtrikhMPrinterControl())
                {
                    // Options listing COM1 are set before the config that names COM1 as its port.
                    panel.SetOptions(new JObject { ["ports"] = new JArray(new JObject { ["name"] = "COM1" }) });
                    panel.SetConfig(JObject.Parse("{portName:'COM1',baudRate:921600,mode:'text',charset:'win-1251',paperWidthMm:80,paperFeedLn:3,cutMode:'full',qrGraphicMode:false}"));
                    var config = new JObject();
                    panel.GetConfig(config);
                    return config;
                }
            });
            // The top rate of 921600 must come back unchanged from the config that was set to the
            // one written out.
            Assert.Equal(921600, (int)saved["baudRate"]);
        }

        [Fact]
        public void TestPrintPrintsAPage()
        {
            int pages = Pages;
            app.Fire(main, "btnTestPrint_Click", true);
            // The test waits for main.Enabled, which marks the end of the print.
            app.WaitUi(() => main.Enabled, "the test print");
            Assert.True(Pages > pages);
        }

        [Fact]
        public void LogoIsUploadedAndCleared()
        {
            app.Fire(main, "btnEditLogo_Click", true);
            App.WaitUntil(() => app.OpenForm<EditLogoDialog>() != null, "the logo dialog");
            var dialog = app.OpenForm<EditLogoDialog>();
            try
            {
                // A blank 40×20 bitmap is passed to the dialog's SetLogo.
                app.Call(dialog, "SetLogo", new Bitmap(40, 20));
                Assert.Equal("Логотип установлен.", app.Fire(dialog, "btnUpload_Click"));
                App.WaitUntil(() => dialog.Enabled, "the self-test after the upload");
                // A non-empty logo in the printer data shows the upload reached the service.
                Assert.False(string.IsNullOrEmpty((string)Printed("logo")["logo"]));

                app.Fire(dialog, "btnClear_Click", true);
                // Clearing asks for confirmation first. The second box is the result.
                Assert.Equal("Точно хотите удалить логотип?", app.NextBox());
                Assert.Equal("Логотип удалён.", app.NextBox());
                Assert.True(string.IsNullOrEmpty((string)Printed("logo")["logo"]));
            }
            finally
            {
                app.Ui(() => dialog.Close());
            }
        }

        [Fact]
        public void ReportsPagePrintsTotalsAndShowsTheLicenceRefusalOfTheXReport()
        {
            int pages = Pages;
            Assert.Equal("Отчёт отправлен на печать.", app.Fire(main, "btnPrintTotalsReport_Click"));
            // At least one new receipt file shows the totals report was printed.
            Assert.True(Pages > pages);
            // Shift commands need the licence, which this machine cannot get.
            Assert.NotEqual("Отчёт отправлен на печать.", app.Fire(main, "btnPrintXReport_Click"));
        }

        [Fact]
        public void SectionCountersAreAddedEditedAndDeleted()
        {
            app.Call(main, "LoadSectionCounters");
            var grid = Control<DataGridView>("grdSectionCounters");
            var types = Control<IDictionary<int, string>>("sectionPaymentTypes");
            // Counters renders the service's counters as "id=name" joined by commas, for example
            // "7=Бар".
            string Counters() => string.Join(",", ((JArray)app.Ok("config/getSectionCounters", app.Fm())["sectionCounters"]).Select(t => t["id"] + "=" + t["name"]));
            // Row finds the grid row whose Tag has id 7. Single fails if there is none or more
            // than one.
            DataGridViewRow Row() => grid.Rows.Cast<DataGridViewRow>().Single(r => (int)((JObject)r.Tag)["id"] == 7);

            var add = app.Show(() => new EditSectionCounterDialog(app.FmNumber, null, types, null));
            // The ID control takes a decimal, hence 7m.
            app.Set(add, "txtID", "Value", 7m);
            app.Set(add, "txtName", "Text", "Бар");
            app.Fire(add, "btnOk_Click", true);
            // The add dialog disposes itself after a successful save, which is what the wait looks
            // for.
            app.WaitUi(() => add.IsDisposed, "the new counter");
            Assert.Contains("7=Бар", Counters());
            Assert.Equal("Бар", app.Ui(() => Row().Cells[1].Value));

            // The row's Tag JSON is passed as the counter to edit.
            var edit = app.Show(() => new EditSectionCounterDialog(app.FmNumber, (JObject)Row().Tag, types, null));
            app.Set(edit, "txtName", "Text", "Кухня");
            app.Fire(edit, "btnOk_Click", true);
            app.WaitUi(() => edit.IsDisposed, "the edited counter");
            Assert.Contains("7=Кухня", Counters());

            app.Ui(() => Row().Selected = true);
            app.Fire(main, "btnDeleteSectionCounter_Click", true);
            Assert.StartsWith("Точно хотите удалить счётчик", app.NextBox());
            // The deletion is confirmed when "7=" is gone from the service's list.
            App.WaitUntil(() => !Counters().Contains("7="), "the deleted counter");
        }

        [Fact]
        public void QueuePageSavesTheLocalQueue()
        {
            app.Call(main, "LoadQueueSettings");
            // The checkbox is flipped from its loaded value, so the read-back shows the save and
            // not the old state.
            bool local = !app.Ui(() => Control<CheckBox>("chkLocalQueue").Checked);
            app.Set(main, "chkLocalQueue", "Checked", local);
            Assert.Equal("Настройки установлены.", app.Fire(main, "btnSetQueueSettings_Click"));
            Assert.Equal(local, (bool)app.Ok("config/getQueueSettings", app.Fm())["useLocalQueue"]);
        }

        [Fact]
        public void DocumentPageSavesTheCommonAndTheModulesUploadServer()
        {
            app.Page("tabDocumentSettings", "LoadDocumentSettings");
            app.Set(main, "cmbGlobalBillServerUrl", "Text", "http://127.0.0.1:9/all");
            // Checking the module's own settings lets its server differ from the common one, and
            // both are read back.
            app.Set(main, "chkFmBillQueueSettings", "Checked", true);
            app.Set(main, "cmbFmBillServerUrl", "Text", "http://127.0.0.1:9/own");
            Assert.Equal("Настройки установлены.", app.Fire(main, "btnSetDocumentSettings_Click"));

            var settings = app.Ok("config/getDocumentSettings", app.Fm());
            // The ?. on fmSettings gives null instead of throwing when the module block is
            // missing, so the assertion reports the values.
            Assert.Equal(("http://127.0.0.1:9/all", "http://127.0.0.1:9/own"), ((string)settings["receiptUploadServer"], (string)settings["fmSettings"]?["receiptUploadServer"]));
        }

        [Fact]
        public void CoreSettingsTimeServerIsTheOneTheServiceSynchronizesWith()
        {
            app.Call(main, "LoadCoreSettings");
            app.Set(main, "chkInternetTime", "Checked", true);
            app.Set(main, "cmbTimeServer", "Text", "127.0.0.1");
            try
            {
                Assert.StartsWith("Настройки установлены.", app.Restarting(() => app.Fire(main, "btnSetWindowsCoreSettings_Click")));
                Assert.StartsWith("Время синхронизировано: ", app.Fire(main, "btnSynchronizeNTP_Click"));
            }
            finally
            {
                // Only useInternetTime is set back to false.
                app.Restarting(() => app.Ok("config/setCoreSettings", JObject.Parse("{coreSettings:{useInternetTime:false}}")));
            }
        }

        [Fact]
        public void ModulePageSavesTheDefaultCalcTypeAndAutoClose()
        {
            app.Call(main, "LoadModuleSettings");
            app.Set(main, "cmbWindowsDefaultCalcType", "SelectedValue", 4);
            app.Set(main, "chkWindowsAutoClose", "Checked", true);
            // The time is 23:30 today, and the read-back expects only the time as the string
            // "23:30".
            app.Set(main, "dtWindowsAutoCloseTime", "Value", DateTime.Today.AddHours(23).AddMinutes(30));
            Assert.Equal("Настройки установлены.", app.Fire(main, "btnSetWindowsModuleSettings_Click"));

            var settings = app.Ok("config/getModuleSettings", app.Fm());
            Assert.Equal((4, true, "23:30"), ((int)settings["defaultCalcType"], (bool)settings["autoCloseShift"], (string)settings["autoCloseShiftTime"]));
        }

        [Fact]
        public void ServiceSettingsAreWrittenToTheGlobalPreferences()
        {
            app.Call(main, "LoadServiceSettings");
            app.Set(main, "chkDisableRequestQueue", "Checked", true);
            try
            {
                Assert.StartsWith("Настройки установлены.", app.Restarting(() => app.Fire(main, "btnSetWindowsServiceSettings_Click")));
                var settings = JObject.Parse(File.ReadAllText(Path.Combine(app.Base, "data", "settings", "settings.json")));
                // settings.json is read directly. enableBlankCore still being true shows the save
                // kept the other global preferences.
                Assert.Equal((true, true), ((bool)settings["disableRequestQueue"], (bool)settings["enableBlankCore"]));
            }
            finally
            {
                app.Restarting(() => app.Ok("config/setServiceSettings", new JObject { ["disableRequestQueue"] = false }));
            }
        }

        [Fact]
        public void PaymentSystemIsAddedAndSaved()
        {
            app.Call(main, "LoadPaymentSystems");
            app.Fire(main, "btnAddPaymentSystem_Click", true);
            // The new dialog is found by its title. It has exactly one combo and one text box,
            // which the Single calls below rely on.
            App.WaitUntil(() => app.OpenForm<Form>()?.Text == "Новая платёжная система", "the new payment system dialog");
            var dialog = app.OpenForm<Form>();
            app.Ui(() =>
            {
                dialog.Controls.OfType<ComboBox>().Single().SelectedItem = "cPos";
                dialog.Controls.OfType<TextBox>().Single().Text = "pos1";
                // Setting DialogResult on the modal dialog closes it as if OK were pressed.
                dialog.DialogResult = DialogResult.OK;
            });
            // A non-null currentPaymentSystem marks that the new system's page is showing.
            app.WaitUi(() => App.Member(main, "currentPaymentSystem") != null, "the new payment system's page");
            app.Set(main, "txtPaymentSystemTitle", "Text", "Терминал");

            Assert.Equal("Платёжные системы установлены.", app.Fire(main, "btnSetPaymentSystems_Click"));
            // Single on id "pos1" fails if the system is missing or saved twice.
            var saved = ((JArray)app.Ok("config/getPaymentSystems", app.Fm())["paymentSystems"]).Single(t => (string)t["id"] == "pos1");
            Assert.Equal(("cPos", "Терминал"), ((string)saved["type"], (string)saved["title"]));
        }

        [Fact]
        public void UsersAreAddedEditedAndDeleted()
        {
            var grid = Control<DataGridView>("grdUsers");
            // User returns the service's user with that name, or null when there is none.
            JObject User(string name) => ((JArray)app.Ok("config/getUsers")["users"]).OfType<JObject>().SingleOrDefault(t => (string)t["name"] == name);
            DataGridViewRow Row(string name) => grid.Rows.Cast<DataGridViewRow>().Single(r => (string)((JObject)r.Tag)["name"] == name);
            // Auth tries the inspector PIN 7531 for the current module and returns the status. The
            // asserts treat 0 as admitted.
            int Auth() => (int)app.Call("inspector/auth", app.Fm(new JObject { ["pin"] = "7531" }))["status"];

            var add = app.Show(() => new EditUserDialog(null));
            app.Set(add, "cmbUserType", "SelectedItem", "Inspector");
            app.Set(add, "cmbName", "Text", "Проверяющий");
            app.Set(add, "txtPin", "Text", "7531");
            app.Fire(add, "btnOk_Click", true);
            app.WaitUi(() => add.DialogResult == DialogResult.OK, "the new user");
            Assert.Equal(("7531", "Inspector"), ((string)User("Проверяющий")["pin"], (string)User("Проверяющий")["roles"][0]["type"]));
            // The service lets the inspector in with the new PIN.
            Assert.Equal(0, Auth());

            // The users are reloaded so the grid row carries the new user's JSON in its Tag.
            app.Call(main, "LoadUsers");
            var edit = app.Show(() => new EditUserDialog((JObject)Row("Проверяющий").Tag));
            app.Set(edit, "cmbName", "Text", "Ревизор");
            app.Fire(edit, "btnOk_Click", true);
            app.WaitUi(() => edit.DialogResult == DialogResult.OK, "the edited user");
            // The PIN is kept after the rename.
            Assert.Equal("7531", (string)User("Ревизор")["pin"]);

            app.Call(main, "LoadUsers");
            app.Ui(() => Row("Ревизор").Selected = true);
            app.Fire(main, "btnDeleteUser_Click", true);
            Assert.StartsWith("Точно хотите удалить пользователя", app.NextBox());
            App.WaitUntil(() => User("Ревизор") == null, "the deleted user");
            // After deletion the same PIN is no longer admitted.
            Assert.NotEqual(0, Auth());
        }

        [Fact]
        public void OposPageSavesTheDriversSettings()
        {
            // Tax rates are loaded before the OPOS page, whose rate combo lists the service's
            // rates.
            app.Call(main, "LoadTaxRates");
            app.Call(main, "LoadOPOSSettings");
            // These two buttons fill the page with the current URL and module number, which the
            // read-back expects as App.Url and app.FmNumber.
            app.Fire(main, "btnOPOSSetCurrentURL_Click", true);
            app.Fire(main, "btnOPOSSetCurrentFmNumber_Click", true);
            app.Set(main, "chkUseOPOSDriver", "Checked", true);
            // The sales-tax rates come from the service (code 1 is its 2 % rate).
            app.Set(main, "cmbOPOSStRate", "SelectedValue", 1);
            Assert.Equal("Драйвер OPOS настроен.", app.Fire(main, "btnSetupOPOSDriver_Click"));

            var opos = app.Ok("config/getOPOSSettings");
            Assert.Equal((true, App.Url, app.FmNumber, 1), ((bool)opos["enabled"], (string)opos["serviceUrl"], (string)opos["fmNumber"], (int)opos["stRate"]));
        }
    }
}

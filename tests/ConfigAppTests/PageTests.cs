using System;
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
    /// Each page of the main window read from and saved to the service as a user would: the page's
    /// fields set, its button pressed, then what the service keeps or does with it.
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

        private T Control<T>(string name) => app.Get<T>(main, name);

        private void Set(Action action) => app.Ui(action);

        private int Pages => Directory.Exists(Path.Combine(app.Base, "receipts")) ? Directory.GetFiles(Path.Combine(app.Base, "receipts"), "*", SearchOption.AllDirectories).Length : 0;

        [Fact]
        public void ServicePageShowsVersionRegistrationAndLicence()
        {
            var status = Control<TextBox>("txtStatus");
            app.Fire(main, "btnGetServiceInfo_Click", true);
            app.WaitUi(() => status.Text.Contains("Ядро: BLANK"), "the service info");
            Assert.Contains("Версия сервиса: ", app.Ui(() => status.Text));

            app.Fire(main, "btnReceiveRegistrationStatus_Click", true);
            app.WaitUi(() => status.Text.Contains("Номер ФМ: " + app.FmNumber), "the registration status");
            Assert.Contains("Зарегистрирован: да", app.Ui(() => status.Text));

            // The licence server is out of reach: the page says why the licence is not valid.
            app.Fire(main, "btnCheckLicense_Click", true);
            app.WaitUi(() => status.Text.StartsWith("Лицензия"), "the licence status");
            Assert.Contains("Сервер лицензий: ", app.Ui(() => status.Text));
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
            Assert.Equal("bitmap", app.Ui(() => App.Member(classes.SelectedItem, "Class")));
            Set(() =>
            {
                classes.SelectedItem = classes.Items.Cast<object>().Single(t => (string)App.Member(t, "Class") == "log");
                Control<NumericUpDown>("txtReceiptCopies").Value = 2;
            });
            try
            {
                Assert.Equal("Настройки принтера установлены.", app.Restarting(() => app.Fire(main, "btnSetPrinter_Click")));
                var printer = app.Ok("config/getPrinterSettings", app.Fm());
                Assert.Equal(("log", 2), ((string)printer["printerClass"], (int)printer["receiptCopies"]));

                // The self-test now goes to the log, not to the virtual printer's pages.
                int pages = Pages;
                app.Ok("commons/selfTest", app.Fm());
                Assert.Equal(pages, Pages);
            }
            finally
            {
                app.Restarting(() => app.Ok("config/setPrinterSettings", app.Fm(new JObject { ["printerClass"] = "bitmap", ["receiptCopies"] = 0, ["usePrintQueue"] = false })));
            }
        }

        [Fact]
        public void TestPrintPrintsAPage()
        {
            int pages = Pages;
            app.Fire(main, "btnTestPrint_Click", true);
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
                app.Call(dialog, "SetLogo", new Bitmap(40, 20));
                Assert.Equal("Логотип установлен.", app.Fire(dialog, "btnUpload_Click"));
                App.WaitUntil(() => dialog.Enabled, "the self-test after the upload");
                Assert.False(string.IsNullOrEmpty((string)app.Ok("config/getPrinterData", app.Fm(new JObject { ["request"] = "logo" }))["logo"]));

                app.Fire(dialog, "btnClear_Click", true);
                Assert.Equal("Точно хотите удалить логотип?", app.NextBox());
                Assert.Equal("Логотип удалён.", app.NextBox());
                Assert.True(string.IsNullOrEmpty((string)app.Ok("config/getPrinterData", app.Fm(new JObject { ["request"] = "logo" }))["logo"]));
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
            Assert.True(Pages > pages);

            // Shift commands need the licence, which this machine cannot get.
            Assert.NotEqual("Отчёт отправлен на печать.", app.Fire(main, "btnPrintXReport_Click"));
        }

        [Fact]
        public void SectionCountersAreAddedEditedAndDeleted()
        {
            app.Call(main, "LoadSectionCounters");
            var grid = Control<DataGridView>("grdSectionCounters");
            string Names() => string.Join(",", ((JArray)app.Ok("config/getSectionCounters", app.Fm())["sectionCounters"]).Select(t => t["id"] + "=" + t["name"]));

            var add = app.Show(() => new EditSectionCounterDialog(app.FmNumber, null, (System.Collections.Generic.IDictionary<int, string>)App.Member(main, "sectionPaymentTypes"), null));
            Set(() =>
            {
                App.Member(add, "txtID").GetType().GetProperty("Value").SetValue(App.Member(add, "txtID"), 7m);
                ((TextBox)App.Member(add, "txtName")).Text = "Бар";
            });
            app.Fire(add, "btnOk_Click", true);
            app.WaitUi(() => add.IsDisposed, "the new counter");
            Assert.Contains("7=Бар", Names());
            Assert.Contains("Бар", app.Ui(() => grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[1].Value).ToArray()));

            var counter = app.Ui(() => grid.Rows.Cast<DataGridViewRow>().Select(r => (JObject)r.Tag).Single(t => (int)t["id"] == 7));
            var edit = app.Show(() => new EditSectionCounterDialog(app.FmNumber, counter, (System.Collections.Generic.IDictionary<int, string>)App.Member(main, "sectionPaymentTypes"), null));
            Set(() => ((TextBox)App.Member(edit, "txtName")).Text = "Кухня");
            app.Fire(edit, "btnOk_Click", true);
            app.WaitUi(() => edit.IsDisposed, "the edited counter");
            Assert.Contains("7=Кухня", Names());

            Set(() => grid.Rows.Cast<DataGridViewRow>().Single(r => (int)((JObject)r.Tag)["id"] == 7).Selected = true);
            app.Fire(main, "btnDeleteSectionCounter_Click", true);
            Assert.StartsWith("Точно хотите удалить счётчик", app.NextBox());
            App.WaitUntil(() => !Names().Contains("7="), "the deleted counter");
        }

        [Fact]
        public void QueuePageSavesTheLocalQueue()
        {
            app.Call(main, "LoadQueueSettings");
            bool local = !app.Ui(() => Control<CheckBox>("chkLocalQueue").Checked);
            Set(() => Control<CheckBox>("chkLocalQueue").Checked = local);
            Assert.Equal("Настройки установлены.", app.Fire(main, "btnSetQueueSettings_Click"));
            Assert.Equal(local, (bool)app.Ok("config/getQueueSettings", app.Fm())["useLocalQueue"]);
        }

        [Fact]
        public void DocumentPageSavesTheCommonAndTheModulesUploadServer()
        {
            app.Page("tabDocumentSettings", "LoadDocumentSettings");
            Set(() =>
            {
                Control<ComboBox>("cmbGlobalBillServerUrl").Text = "http://127.0.0.1:9/all";
                Control<CheckBox>("chkFmBillQueueSettings").Checked = true;
                Control<CheckBox>("chkFmUploadBills").Checked = true;
                Control<ComboBox>("cmbFmBillServerUrl").Text = "http://127.0.0.1:9/own";
            });
            Assert.Equal("Настройки установлены.", app.Fire(main, "btnSetDocumentSettings_Click"));

            var settings = app.Ok("config/getDocumentSettings", app.Fm());
            Assert.Equal("http://127.0.0.1:9/all", (string)settings["receiptUploadServer"]);
            Assert.Equal("http://127.0.0.1:9/own", (string)settings["fmSettings"]["receiptUploadServer"]);
        }

        [Fact]
        public void CoreSettingsTimeServerIsTheOneTheServiceSynchronizesWith()
        {
            app.Call(main, "LoadCoreSettings");
            Set(() =>
            {
                Control<CheckBox>("chkInternetTime").Checked = true;
                Control<ComboBox>("cmbTimeServer").Text = "127.0.0.1";
            });
            try
            {
                Assert.StartsWith("Настройки установлены.", app.Restarting(() => app.Fire(main, "btnSetWindowsCoreSettings_Click")));
                Assert.StartsWith("Время синхронизировано: ", app.Fire(main, "btnSynchronizeNTP_Click"));
            }
            finally
            {
                app.Restarting(() => app.Ok("config/setCoreSettings", new JObject { ["coreSettings"] = new JObject { ["useInternetTime"] = false } }));
            }
        }

        [Fact]
        public void ModulePageSavesTheDefaultCalcTypeAndAutoClose()
        {
            app.Call(main, "LoadModuleSettings");
            Set(() =>
            {
                Control<ComboBox>("cmbWindowsDefaultCalcType").SelectedValue = 4;
                Control<CheckBox>("chkWindowsAutoClose").Checked = true;
                Control<DateTimePicker>("dtWindowsAutoCloseTime").Value = DateTime.Today.AddHours(23).AddMinutes(30);
            });
            Assert.Equal("Настройки установлены.", app.Fire(main, "btnSetWindowsModuleSettings_Click"));

            var settings = app.Ok("config/getModuleSettings", app.Fm());
            Assert.Equal((4, true, "23:30"), ((int)settings["defaultCalcType"], (bool)settings["autoCloseShift"], (string)settings["autoCloseShiftTime"]));
        }

        [Fact]
        public void ServiceSettingsAreWrittenToTheGlobalPreferences()
        {
            app.Call(main, "LoadServiceSettings");
            Set(() => Control<CheckBox>("chkDisableRequestQueue").Checked = true);
            try
            {
                Assert.StartsWith("Настройки установлены.", app.Restarting(() => app.Fire(main, "btnSetWindowsServiceSettings_Click")));
                var settings = JObject.Parse(File.ReadAllText(Path.Combine(app.Base, "data", "settings", "settings.json")));
                Assert.True((bool)settings["disableRequestQueue"]);
                Assert.True((bool)settings["enableBlankCore"]);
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
            App.WaitUntil(() => app.OpenForm<Form>()?.Text == "Новая платёжная система", "the new payment system dialog");
            var dialog = app.OpenForm<Form>();
            Set(() =>
            {
                dialog.Controls.OfType<ComboBox>().Single().SelectedItem = "cPos";
                dialog.Controls.OfType<TextBox>().Single().Text = "pos1";
                dialog.DialogResult = DialogResult.OK;
            });
            app.WaitUi(() => App.Member(main, "currentPaymentSystem") != null, "the new payment system's page");
            Set(() => Control<TextBox>("txtPaymentSystemTitle").Text = "Терминал");

            Assert.Equal("Платёжные системы установлены.", app.Fire(main, "btnSetPaymentSystems_Click"));
            var saved = ((JArray)app.Ok("config/getPaymentSystems", app.Fm())["paymentSystems"]).Single(t => (string)t["id"] == "pos1");
            Assert.Equal(("cPos", "Терминал"), ((string)saved["type"], (string)saved["title"]));
        }

        [Fact]
        public void UsersAreAddedEditedAndDeleted()
        {
            var grid = Control<DataGridView>("grdUsers");
            JObject User(string name) => ((JArray)app.Ok("config/getUsers")["users"]).OfType<JObject>().SingleOrDefault(t => (string)t["name"] == name);

            var add = app.Show(() => new EditUserDialog(null));
            Set(() =>
            {
                ((ComboBox)App.Member(add, "cmbUserType")).SelectedItem = "Inspector";
                ((TextBox)App.Member(add, "cmbName")).Text = "Проверяющий";
                ((TextBox)App.Member(add, "txtPin")).Text = "7531";
            });
            app.Fire(add, "btnOk_Click", true);
            app.WaitUi(() => add.DialogResult == DialogResult.OK, "the new user");
            Assert.Equal(("7531", "Inspector"), ((string)User("Проверяющий")["pin"], (string)User("Проверяющий")["roles"][0]["type"]));
            // The service lets the inspector in with the new PIN.
            Assert.Equal(0, (int)app.Call("inspector/auth", app.Fm(new JObject { ["pin"] = "7531" }))["status"]);

            app.Call(main, "LoadUsers");
            var row = app.Ui(() => grid.Rows.Cast<DataGridViewRow>().Single(r => (string)((JObject)r.Tag)["name"] == "Проверяющий"));
            var edit = app.Show(() => new EditUserDialog((JObject)row.Tag));
            Set(() => ((TextBox)App.Member(edit, "cmbName")).Text = "Ревизор");
            app.Fire(edit, "btnOk_Click", true);
            app.WaitUi(() => edit.DialogResult == DialogResult.OK, "the edited user");
            Assert.Equal("7531", (string)User("Ревизор")["pin"]);

            app.Call(main, "LoadUsers");
            Set(() => grid.Rows.Cast<DataGridViewRow>().Single(r => (string)((JObject)r.Tag)["name"] == "Ревизор").Selected = true);
            app.Fire(main, "btnDeleteUser_Click", true);
            Assert.StartsWith("Точно хотите удалить пользователя", app.NextBox());
            App.WaitUntil(() => User("Ревизор") == null, "the deleted user");
            Assert.NotEqual(0, (int)app.Call("inspector/auth", app.Fm(new JObject { ["pin"] = "7531" }))["status"]);
        }

        [Fact]
        public void OposPageSavesTheDriversSettings()
        {
            app.Call(main, "LoadTaxRates");
            app.Call(main, "LoadOPOSSettings");
            app.Fire(main, "btnOPOSSetCurrentURL_Click", true);
            app.Fire(main, "btnOPOSSetCurrentFmNumber_Click", true);
            Set(() =>
            {
                Control<CheckBox>("chkUseOPOSDriver").Checked = true;
                // The sales-tax rates come from the service (code 1 is its 2 % rate).
                Control<ComboBox>("cmbOPOSStRate").SelectedValue = 1;
            });
            Assert.Equal("Драйвер OPOS настроен.", app.Fire(main, "btnSetupOPOSDriver_Click"));

            var opos = app.Ok("config/getOPOSSettings");
            Assert.Equal((true, App.Url, app.FmNumber, 1), ((bool)opos["enabled"], (string)opos["serviceUrl"], (string)opos["fmNumber"], (int)opos["stRate"]));
        }
    }
}

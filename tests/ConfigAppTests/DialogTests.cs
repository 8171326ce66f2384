/*
 * Runs the registration and re-registration forms, the smart-card page, the service menu and its
 * dialogs, the integrations editor and the update upload against the live service. Tests set
 * controls and fire handlers by reflection through the shared App instance. They then read back
 * what the service kept, either through its config/ and commons/ endpoints or from files under
 * app.Base. Some tests point RequestHelper at another engine, replace MainForm.Instance, or leave
 * settings behind. Those tests restore the shared state in finally blocks or closing calls,
 * because every test in the collection shares the URL, the main window and the service's data.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Windows.Forms;
using FiscalConfigurationApp;
using FiscalConfigurationApp.Controls.Integrations;
using FiscalConfigurationApp.Dialogs;
using FiscalConfigurationApp.Dialogs._regions.KG;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ConfigAppTests
{
    /// <summary>The registration forms, the smart-card page and the service menu's dialogs.</summary>
    [Collection("app")]
    public class DialogTests
    {
        private readonly App app;
        private readonly MainForm main;

        /// <summary>
        /// main is the shared main window, so selections made on it here are seen by later tests.
        /// </summary>
        public DialogTests(App app)
        {
            this.app = app;
            main = app.Main;
        }

        /// <summary>
        /// RegistrationForm is a private nested type of MainForm, so it is found with NonPublic
        /// binding and built with Activator. The arguments are the existing registration (null for
        /// a new one), the re-registration flag, and the string "SN-FORM".
        /// </summary>
        private Form Registration(JObject registration, bool reregistration) => app.Show(() => (Form)Activator.CreateInstance(
            typeof(MainForm).GetNestedType("RegistrationForm", System.Reflection.BindingFlags.NonPublic), registration, reregistration, "SN-FORM"));

        /// <summary>Logs in to load the lists and picks the first of each.</summary>
        private void FillLists(Form form)
        {
            app.Set(form, "txtUsername", "Text", "tester");
            app.Set(form, "txtPassword", "Text", "secret");
            // Loading the lists from the portal restarts the service.
            app.Restarting(() => app.Fire(form, "btnLoadLists_Click", true));
            // The wait needs both a filled business-type combo and the form enabled again, which
            // together mark the end of the load.
            app.WaitUi(() => app.Get<ComboBox>(form, "cmbBusinessType").Items.Count > 0 && form.Enabled, "the reference lists");
            // The first entry of each list and each combo is chosen, so every required choice has
            // a value before OK is pressed.
            app.Ui(() =>
            {
                foreach (var name in new[] { "lstTaxSystems", "lstCalcItems" })
                    ((CheckedListBox)App.Member(form, name)).SetItemChecked(0, true);
                foreach (var name in new[] { "cmbBusinessType", "cmbServiceType", "cmbTaxDepartment" })
                    ((ComboBox)App.Member(form, name)).SelectedIndex = 0;
            });
        }

        [Fact]
        public void ModuleIsRegisteredAndReregisteredThroughTheForms()
        {
            // The module list is compared before and after, so Single yields the new module's
            // number and fails if the registration added none or several.
            var before = app.Modules();
            var form = Registration(null, false);
            FillLists(form);
            app.Set(form, "txtCashierName", "Text", "Кассир");
            app.Set(form, "txtLocation", "Text", "42.87,74.59");
            Assert.Equal("Регистрация выполнена.", app.Fire(form, "btnOk_Click"));
            var fmNumber = app.Modules().Except(before).Single();

            // The new module is in the registrations grid; choosing it allows a re-registration.
            app.Call(main, "LoadRegistrations");
            var grid = app.Get<DataGridView>(main, "grdRegistrations");
            app.Ui(() => grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[1].Value == fmNumber).Selected = true);
            Assert.True(app.Get<Button>(main, "btnReregister").Enabled);

            // The selected row's Tag holds that module's registration JSON. Passing it with true
            // opens the form as a re-registration.
            form = Registration(app.Ui(() => (JObject)grid.SelectedRows[0].Tag), true);
            FillLists(form);
            app.Set(form, "txtPlace", "Text", "Зал 2");
            // The first update reason is checked for the re-registration. The first registration
            // needed none.
            app.Ui(() => app.Get<CheckedListBox>(form, "lstUpdateReasons").SetItemChecked(0, true));
            Assert.Equal("Перерегистрация выполнена.", app.Fire(form, "btnOk_Click"));
            // The new place is read back through commons/getRegistrationStatus, which shows the
            // re-registration reached the service.
            Assert.Equal("Зал 2", (string)app.Ok("commons/getRegistrationStatus", new JObject { ["fmNumber"] = fmNumber })["registrationData"]["place"]);
        }

        [Fact]
        public void SmartCardPageIsShownForTheSmartCardCoreAndSavesExternalReaders()
        {
            // The global URL is moved to the engine on port 4447 for this test, and finally moves
            // it back to App.Url.
            RequestHelper.Init("http://127.0.0.1:4447");
            // A second MainForm is built in smart-card mode. MainForm.Instance is set back to the
            // shared main in finally in case this window took it over.
            var form = app.Show(() => new MainForm("SMART_CARD", "linux", string.Empty), false);
            try
            {
                app.WaitUi(() => app.Get<ListBox>(form, "lstTabs").Items.Contains("Смарт-карта"), "the smart-card page");
                // The same reader is given twice with a trailing line break. The read-back expects
                // a single entry, so the duplicate and the empty line must not be saved.
                app.Set(form, "txtExternalSmartCardReaders", "Text", "http://127.0.0.1:5001\r\nhttp://127.0.0.1:5001\r\n");
                app.Fire(form, "btnSaveExternalSmartCards_Click", true);
                Assert.Equal("Внешние смарт-карты сохранены.", app.NextBox());
                // The engine has no module without a reader, so the reader list that follows is refused.
                app.NextBox();

                // The list is read straight from the 4447 engine by passing its URL, not from
                // App.Url.
                var readers = (JArray)app.Call("config/getExternalSmartCardReaders", null, "http://127.0.0.1:4447")["externalSmartCardReaders"];
                Assert.Equal(new[] { "http://127.0.0.1:5001" }, readers.Select(t => (string)t["name"]));
            }
            finally
            {
                app.Ui(() => form.Dispose());
                typeof(MainForm).GetProperty("Instance").SetValue(null, main);
                RequestHelper.Init(App.Url);
            }
        }

        [Fact]
        public void HoldingTheServiceInfoButtonOpensTheServiceMenu()
        {
            // A left-button MouseDown starts the hold. The menu is waited for with a longer wait
            // argument of 10.
            app.Fire(main, "btnGetServiceInfo_MouseDown", true, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            App.WaitUntil(() => app.OpenForm<ServiceMenuDialog>() != null, "the service menu", 10);
            app.Ui(() => app.OpenForm<ServiceMenuDialog>().Close());
            // Letting go of the button ends the press: that click only clears the hold.
            app.Set(main, "txtStatus", "Text", "-");
            app.Fire(main, "btnGetServiceInfo_Click", true);
            Assert.False(app.Get<bool>(main, "serviceMenuShown"));
            Assert.Equal("-", app.Get<string>(app.Get<TextBox>(main, "txtStatus"), "Text"));
        }

        [Fact]
        public void LogsDialogShowsTheServicesLog()
        {
            var dialog = app.Show(() => new LogsDialog());
            // The dialog fills itself after opening, so the test waits until the log text contains
            // the service's startup line.
            app.WaitUi(() => App.Member(dialog, "txtLogs") is TextBox logs && logs.Text.Contains("Фискальный сервис запущен"), "the log lines");
            app.Ui(() => dialog.Close());
        }

        [Fact]
        public void InternalQueueSettingsAreSavedForTheChosenModule()
        {
            var dialog = app.Show(() => new InternalQueueSettingsDialog());
            // Fields are changed only once the dialog is enabled, after its settings have arrived.
            app.WaitUi(() => dialog.Enabled, "the internal queue settings");
            app.Set(dialog, "chkUploadEnabled", "Checked", false);
            // The upload server text is read back unchanged from the service below.
            app.Set(dialog, "txtUploadServer", "Text", "http://127.0.0.1:9/internal");
            app.Fire(dialog, "btnOk_Click", true);
            app.WaitUi(() => dialog.DialogResult == DialogResult.OK, "the saved settings");

            var settings = app.Ok("config/getInternalQueueSettings", app.Fm());
            Assert.Equal((false, "http://127.0.0.1:9/internal"), ((bool)settings["internalReceiptUploadEnabled"], (string)settings["internalReceiptUploadServer"]));
        }

        [Fact]
        public void TaxRateOverridesAreSaved()
        {
            var dialog = app.Show(() => new OverrideSettingsDialog());
            app.WaitUi(() => dialog.Enabled, "the overrides");
            // The row gives tax type, code and calc type as strings. The saved JSON is expected to
            // hold code and calcType as integers.
            app.Ui(() => app.Get<DataGridView>(dialog, "grdOverrides").Rows.Add("ST", "1", "4"));
            app.Fire(dialog, "btnOk_Click", true);
            app.WaitUi(() => dialog.DialogResult == DialogResult.OK, "the saved overrides");

            var saved = (JObject)((JArray)app.Ok("config/getOverrideSettings", app.Fm())["overrideTaxRates"]).Single();
            Assert.Equal(("ST", 1, 4), ((string)saved["type"], (int)saved["code"], (int)saved["calcType"]));
            // The overrides are emptied afterwards so later tests find none left over.
            app.Ok("config/setOverrideSettings", app.Fm(new JObject { ["overrideTaxRates"] = new JArray() }));
        }

        [Fact]
        public void BackupIsRestoredFromTheBackupServer()
        {
            // A backup on the backup server: one settings file.
            var server = (string)JObject.Parse(File.ReadAllText(Path.Combine(app.Base, "data", "settings", "settings.json")))["backupServer"];
            // The upload nests a folder "settings" holding one file "restored.json", whose data
            // field carries the file content as base64.
            var upload = JObject.Parse("{parentTin:'02345678901234',fmNumber:'9999000000000001',data:[{type:'folder',name:'settings',data:[{type:'file',name:'restored.json',data:'e30='}]}]}");
            using (var request = new HttpRequestMessage(HttpMethod.Post, server + "upload/") { Content = new StringContent(upload.ToString(), Encoding.UTF8, "application/json") })
            {
                // Basic authorization uses the backup account. The same password is typed into the
                // dialog below.
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("backup@backup.example:backup-pw")));
                // Result blocks until the reply arrives, so a failed upload stops the test before
                // the dialog opens.
                Assert.True(new HttpClient().SendAsync(request).Result.IsSuccessStatusCode);
            }

            var dialog = app.Show(() => new RestoreBackupDialog());
            app.Set(dialog, "txtParentTin", "Text", "02345678901234");
            app.Set(dialog, "txtFmNumber", "Text", "9999000000000001");
            app.Set(dialog, "txtPassword", "Text", "backup-pw");
            // The restore restarts the service. The click and both boxes, the replacement warning
            // and then the success, are therefore inside Restarting.
            app.Restarting(() =>
            {
                app.Fire(dialog, "btnRestore_Click", true);
                Assert.StartsWith("Данные ядра будут заменены", app.NextBox());
                Assert.Equal("Бэкап восстановлен.", app.NextBox());
            });
            // The file appearing under data/settings shows the restore kept the uploaded folder
            // structure.
            Assert.True(File.Exists(Path.Combine(app.Base, "data", "settings", "restored.json")));
        }

        [Fact]
        public void ForcedCloseFromTheServiceMenuClosesTheModule()
        {
            // A separate module registered with serial "SN-CLOSE" is selected in cmbFmNumber, so
            // the shared module is never closed.
            var fmNumber = app.Register("SN-CLOSE");
            app.Call(main, "RefreshFmNumbers");
            app.Set(main, "cmbFmNumber", "SelectedItem", fmNumber);
            var menu = app.Show(() => new ServiceMenuDialog());
            try
            {
                app.Fire(menu, "btnForceCloseFN_Click", true);
                // The first box is the warning naming the module. The closing dialog opens after
                // it.
                Assert.StartsWith("Внимание! Принудительное закрытие ФН " + fmNumber, app.NextBox());
                App.WaitUntil(() => app.OpenForm<ForcedCloseFNDialog>() != null, "the closing dialog");
                var dialog = app.OpenForm<ForcedCloseFNDialog>();
                // The closing dialog is prefilled with the cashier name "Кассир".
                Assert.Equal("Кассир", app.Get<string>(app.Get<TextBox>(dialog, "txtCashierName"), "Text"));

                app.Fire(dialog, "btnCloseFN_Click", true);
                // Closing asks for confirmation first, then reports the module closed.
                Assert.StartsWith("Закрыть ФН " + fmNumber, app.NextBox());
                Assert.Equal($"ФН {fmNumber} закрыт.", app.NextBox());
                // The Blank memory keeps the closing in its counters.
                var counters = JObject.Parse(File.ReadAllText(Path.Combine(app.Base, "data", "settings", "FiscalCorePreferences_BLANK_" + fmNumber, "blankCounters.json")));
                Assert.True((bool)counters["closed"]);
            }
            finally
            {
                // The shared module is selected again so later tests act on app.FmNumber and not
                // on the closed one.
                app.Set(main, "cmbFmNumber", "SelectedItem", app.FmNumber);
                app.Ui(() => menu.Dispose());
            }
        }

        /// <summary>Adds an integration of the first type (R-Keeper) in the editor and returns its panel.</summary>
        private RKeeperControl AddIntegration(IntegrationsEditorDialog dialog, string name)
        {
            // The test waits until the editor's list is bound before pressing Add.
            app.WaitUi(() => App.Member(dialog, "lstIntegrations") is ListBox list && list.DataSource != null, "the module's integrations");
            app.Fire(dialog, "btnAdd_Click", true);
            App.WaitUntil(() => app.OpenForm<AddIntegrationDialog>() != null, "the add dialog", 10);
            var add = app.OpenForm<AddIntegrationDialog>();
            app.Set(add, "txtName", "Text", name);
            // The add dialog's OK handler is called directly, with a null sender.
            app.Call(add, "btnOk_Click", null, EventArgs.Empty);
            app.WaitUi(() => ((Panel)App.Member(dialog, "pnlContainer")).Controls.OfType<RKeeperControl>().Any(), "the new integration's panel");
            // The selection's second refresh, queued by the add, has run too.
            app.Ui(() => { });
            // Single fails if the new panel was added more than once.
            return app.Ui(() => ((Panel)App.Member(dialog, "pnlContainer")).Controls.OfType<RKeeperControl>().Single());
        }

        [Fact]
        public void AddedIntegrationOpensItsEmptyPanelWithoutAnError()
        {
            var dialog = app.Show(() => new IntegrationsEditorDialog());
            AddIntegration(dialog, "rkeeper-new");
            // No box at all means opening the new, empty panel raised no message.
            Assert.Empty(app.Boxes);
            app.Ui(() => dialog.Close());
        }

        [Fact]
        public void RKeeperIntegrationSavedInItsPanelIsStartedByTheService()
        {
            // A free local port keeps the integration's listener from colliding with anything
            // else.
            int port = FreePort();
            var dialog = app.Show(() => new IntegrationsEditorDialog());
            try
            {
                var panel = AddIntegration(dialog, "rkeeper-saved");
                app.Set(dialog, "chkEnabled", "Checked", true);
                app.Set(panel, "txtDomain", "Text", "http://127.0.0.1:18111/rk7api/v0/xmlinterface.xml");
                app.Set(panel, "txtPort", "Text", port.ToString());
                app.Set(panel, "txtUsername", "Text", "admin");
                app.Set(panel, "txtPassword", "Text", "pw");
                app.Fire(dialog, "btnSet_Click", true);
                // A listener appearing on that port shows the service started the integration
                // saved by the Set button.
                WaitListening(port);
                Assert.Empty(app.Boxes);
            }
            finally
            {
                app.Ui(() => dialog.Close());
                // The module's integration list is emptied afterwards so later tests start without
                // it.
                app.Ok("config/setIntegrationSettings", app.Fm(new JObject { ["integrations"] = new JArray() }));
            }
        }

        [Fact]
        public void IntegrationPanelsWriteTheKeysTheServiceReadsAndReadThemBack()
        {
            // Each pair is a panel factory and a config written in the keys the service reads.
            // Setting it into the panel and reading it back must give the same JSON tree.
            var configs = new (Func<BaseIntegrationControl>, string)[]
            {
                (() => new RKeeperControl(), "{rKeeperUrl:'http://127.0.0.1:18111/rk7api/v0/xmlinterface.xml',httpPort:18131,username:'admin',password:'pw'}"),
                (() => new BelvazaControl(), "{clientIds:[{clientId:'client-1',terminalId:7}],client_secret:'s',bartender_id:'b',integrationUrl:'ws://127.0.0.1:18112/subscriptions/'}"),
                (() => new MoySkladControl(), "{app_id:'a',access_token:'t',secret_key:'k',activation_token:'at',login:'l',password:'p'," +
                    "doc_custom_entity_mapping:'d',balance_custom_entity_mapping:'b',storeId:'store-1',st:2,httpPort:18132}"),
            };
            foreach (var (create, text) in configs)
            {
                var config = JObject.Parse(text);
                var written = app.Ui(() =>
                {
                    var panel = create();
                    // SetConfig returns a task. Wait lets it finish before GetConfig reads the
                    // fields back.
                    panel.SetConfig(config).Wait();
                    return panel.GetConfig();
                });
                // DeepEquals compares the whole tree, so a dropped, renamed or retyped key fails,
                // with the written JSON as the message.
                Assert.True(JToken.DeepEquals(config, written), written.ToString());
            }
        }

        [Fact]
        public void UpdatePackageWithoutUpdaterIsRefusedAndTheDialogStaysOpen()
        {
            // The package is a zip with a single empty entry and no updater in it.
            var file = Path.Combine(Path.GetTempPath(), "configapp-update-" + Guid.NewGuid().ToString("N") + ".zip");
            using (var zip = new ZipArchive(File.Create(file), ZipArchiveMode.Create))
                zip.CreateEntry("marker.txt");
            var dialog = app.Show(() => new UploadUpdateDialog("linux"));
            app.Set(dialog, "txtFile", "Text", file);
            app.Fire(dialog, "btnUpload_Click", true);
            // The first box is the notice shown before uploading. The second names the missing
            // ExecuteUpdate.exe.
            Assert.StartsWith("После загрузки обновления", app.NextBox());
            Assert.Contains("ExecuteUpdate.exe", app.NextBox());
            Assert.True(app.Ui(() => dialog.Visible));
            app.Ui(() => dialog.Close());
            File.Delete(file);
        }
    }
}

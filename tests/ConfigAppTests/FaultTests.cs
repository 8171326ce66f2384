/*
 * Checks the forms' field validation and what they do when the service cannot be reached.
 * Unreachable points the process-wide RequestHelper at a closed loopback port for one action, then
 * back at App.Url. Inside it, each handler is expected to show a communication error while its
 * form stays open. Counts read from the service before and after show nothing was saved.
 * Validation messages are asserted in the order the handlers check the fields, so each step fills
 * only the field the previous message named.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using FiscalConfigurationApp;
using FiscalConfigurationApp.Dialogs;
using FiscalConfigurationApp.Dialogs._regions.KG;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ConfigAppTests
{
    /// <summary>
    /// What the forms check before sending, and what they do without a reply: the message is shown,
    /// nothing is sent or saved, and the form stays as it was.
    /// </summary>
    [Collection("app")]
    public class FaultTests
    {
        private readonly App app;
        private readonly MainForm main;

        public FaultTests(App app)
        {
            this.app = app;
            main = app.Main;
        }

        /// <summary>Runs the action with the app pointed at a closed port, so every request fails.</summary>
        private static void Unreachable(Action action)
        {
            // Port 1 on loopback has no listener, so every request made inside the action gets a
            // connection error.
            RequestHelper.Init("http://127.0.0.1:1");
            try
            {
                action();
            }
            finally
            {
                RequestHelper.Init(App.Url);
            }
        }

        [Fact]
        public void UserDialogRefusesBadFieldsAndStaysOpenWithoutReply()
        {
            // The user count is taken first. The same count at the end shows the failed save
            // created nothing.
            int users = ((JArray)app.Ok("config/getUsers")["users"]).Count;
            var dialog = app.Show(() => new EditUserDialog(null));
            app.Set(dialog, "cmbUserType", "SelectedItem", "Cashier");
            // With only the user type chosen, the empty name is reported first.
            Assert.Equal("Имя пользователя не может быть пустым.", app.Fire(dialog, "btnOk_Click"));
            app.Set(dialog, "cmbName", "Text", "Кассир 2");
            // The text " 12 " is four characters long yet is refused as shorter than 4, so the PIN
            // is trimmed to "12" before its length is checked.
            app.Set(dialog, "txtPin", "Text", " 12 ");
            Assert.Equal("PIN-код должен быть не менее 4 символов.", app.Fire(dialog, "btnOk_Click"));

            app.Set(dialog, "txtPin", "Text", "1234");
            Unreachable(() => Assert.StartsWith("Ошибка связи", app.Fire(dialog, "btnOk_Click")));
            Assert.Equal(DialogResult.None, app.Ui(() => dialog.DialogResult));
            Assert.Equal(users, ((JArray)app.Ok("config/getUsers")["users"]).Count);
            app.Ui(() => dialog.Dispose());
        }

        [Fact]
        public void SectionCounterDialogRefusesBadFieldsAndStaysOpenWithoutReply()
        {
            // LoadSectionCounters fills sectionPaymentTypes, which the dialog is given as its
            // payment-type map.
            app.Call(main, "LoadSectionCounters");
            var dialog = app.Show(() => new EditSectionCounterDialog(app.FmNumber, null, app.Get<IDictionary<int, string>>(main, "sectionPaymentTypes"), null));
            Assert.Equal("Введите наименование счётчика", app.Fire(dialog, "btnOk_Click"));
            app.Set(dialog, "txtName", "Text", "Бар");
            // The message for the mapping "x" is not asserted. The field is cleared again so the
            // next press gets past validation to the request.
            app.Set(dialog, "txtCashMap", "Text", "x");
            app.Fire(dialog, "btnOk_Click");
            app.Set(dialog, "txtCashMap", "Text", string.Empty);
            Unreachable(() => Assert.StartsWith("Ошибка связи", app.Fire(dialog, "btnOk_Click")));
            // The dialog is not disposed, so the failed request did not close it.
            Assert.False(app.Ui(() => dialog.IsDisposed));
            // The empty counter list shows that no press saved a counter.
            Assert.Empty((JArray)app.Ok("config/getSectionCounters", app.Fm())["sectionCounters"]);
            app.Ui(() => dialog.Dispose());
        }

        [Fact]
        public void RegistrationFormRefusesMissingFields()
        {
            int modules = app.Modules().Length;
            // The form is built with an empty serial number, so the serial is the first field
            // refused.
            var form = app.Show(() => (Form)Activator.CreateInstance(typeof(MainForm).GetNestedType("RegistrationForm", System.Reflection.BindingFlags.NonPublic), null, false, ""));
            Assert.Equal("Введите серийный номер ККМ.", app.Fire(form, "btnOk_Click"));
            app.Set(form, "txtSerialNumber", "Text", "SN-X");
            // With the serial filled, the next refusal is the tax systems, since none were loaded
            // or checked.
            Assert.Equal("Выберите системы налогообложения.", app.Fire(form, "btnOk_Click"));
            Assert.Equal(modules, app.Modules().Length);
            app.Ui(() => form.Dispose());
        }

        [Fact]
        public void PagesCheckTheirFieldsAndKeepThemWithoutReply()
        {
            // The page is reloaded before and after the refused save, so the next checks start
            // from the service's values.
            app.Call(main, "LoadServiceSettings");
            app.Set(main, "chkEnable1CAdapter", "Checked", true);
            // The adapter is enabled with no core selected (index -1), which is refused.
            app.Set(main, "cmb1CAdapterCore", "SelectedIndex", -1);
            Assert.Equal("Выберите ядро для адаптера 1C.", app.Fire(main, "btnSetWindowsServiceSettings_Click"));
            app.Call(main, "LoadServiceSettings");

            app.Set(main, "dtReportsFrom", "Value", DateTime.Today);
            // The start is today and the end yesterday, so the start is one day later than the
            // end.
            app.Set(main, "dtReportsTo", "Value", DateTime.Today.AddDays(-1));
            Assert.Equal("Дата начала позже даты окончания.", app.Fire(main, "btnPrintShiftTotalsReport_Click"));

            // A page read that gets no reply leaves the page's fields as they were.
            app.Call(main, "LoadQueueSettings");
            // The checkbox is flipped from what the service returned, so an overwrite by the
            // failed reload would show in the check below.
            bool local = !app.Get<bool>(app.Get<CheckBox>(main, "chkLocalQueue"), "Checked");
            app.Set(main, "chkLocalQueue", "Checked", local);
            Unreachable(() =>
            {
                app.Call(main, "LoadQueueSettings");
                Assert.StartsWith("Ошибка связи", app.NextBox());
            });
            Assert.Equal(local, app.Get<bool>(app.Get<CheckBox>(main, "chkLocalQueue"), "Checked"));
            // A last reload with the real URL puts the page back to the service's values.
            app.Call(main, "LoadQueueSettings");
        }

        [Fact]
        public void ServiceMenuDialogsRefuseEmptyOrBadFields()
        {
            var restore = app.Show(() => new RestoreBackupDialog());
            Assert.Equal("Введите ИНН", app.Fire(restore, "btnRestore_Click"));
            app.Ui(() => restore.Dispose());

            // The close dialog gets only the module number, so its cashier name starts empty.
            var close = app.Show(() => new ForcedCloseFNDialog(new JObject { ["fmNumber"] = app.FmNumber }));
            Assert.Equal("Введите имя кассира", app.Fire(close, "btnCloseFN_Click"));
            app.Ui(() => close.Dispose());

            var overrides = app.Show(() => new OverrideSettingsDialog());
            app.WaitUi(() => overrides.Enabled, "the overrides");
            // The row's tax column is null, so row 1 is refused by its number.
            app.Ui(() => app.Get<DataGridView>(overrides, "grdOverrides").Rows.Add(null, "1", "4"));
            Assert.Equal("Строка 1: выберите налог", app.Fire(overrides, "btnOk_Click"));
            app.Ui(() => overrides.Dispose());

            var queue = app.Show(() => new InternalQueueSettingsDialog());
            app.WaitUi(() => queue.Enabled, "the internal queue settings");
            // For an invalid address only the DialogResult is checked: the dialog stays open and
            // its message is not asserted.
            app.Set(queue, "txtUploadServer", "Text", "not an address");
            app.Fire(queue, "btnOk_Click");
            Assert.Equal(DialogResult.None, app.Ui(() => queue.DialogResult));
            app.Ui(() => queue.Dispose());

            var update = app.Show(() => new UploadUpdateDialog("linux"));
            Assert.Equal("Выберите файл обновления", app.Fire(update, "btnUpload_Click"));
            app.Ui(() => update.Dispose());
        }
    }
}

using System;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Dialogs
{
    /// <summary>
    /// Restores the connected core's data from the backup server. The backup is found by the
    /// owner's TIN and the fiscal memory and registration numbers; the password opens it.
    /// </summary>
    public partial class RestoreBackupDialog : Form
    {
        public RestoreBackupDialog()
        {
            InitializeComponent();

            // Starts from the fiscal memory chosen in the main window, which is the usual target.
            txtFmNumber.Text = MainForm.Instance?.FmNumber ?? string.Empty;
        }

        private async void btnRestore_Click(object sender, EventArgs e)
        {
            try
            {
                var parentTin = txtParentTin.Text.Trim();
                var fmNumber = txtFmNumber.Text.Trim();
                var registrationNumber = txtRegistrationNumber.Text.Trim();
                var password = txtPassword.Text.Trim();

                if (string.IsNullOrEmpty(parentTin))
                    throw new Exception("Введите ИНН");
                if (string.IsNullOrEmpty(fmNumber))
                    throw new Exception("Введите номер ФМ");
                if (string.IsNullOrEmpty(password))
                    throw new Exception("Введите пароль бэкапа");

                if (MessageBox.Show(this, "Данные ядра будут заменены данными из бэкапа. Продолжать?", "Внимание",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;

                // The download can take a while, so the long timeout is asked for.
                var response = await RequestHelper.MakeRequest(this, "config/restoreBackup/", new JObject
                {
                    ["parentTin"] = parentTin,
                    ["fmNumber"] = fmNumber,
                    ["registrationNumber"] = registrationNumber,
                    ["password"] = password,
                }, true, true, true, false);

                if (response != null)
                {
                    MainForm.ShowInfo("Бэкап восстановлен.", this);
                    DialogResult = DialogResult.OK;
                    Close();
                }
            }
            catch (Exception ex)
            {
                MainForm.ShowError(ex, this);
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }
}

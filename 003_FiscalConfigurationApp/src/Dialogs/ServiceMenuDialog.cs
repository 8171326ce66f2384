/*
 * Service menu form whose buttons each open another tool dialog. Most handlers post this menu's
 * Close with BeginInvoke and then show the next dialog owned by MainForm.Instance, so the menu
 * disappears while that dialog stays up. The forced FN close path first asks for confirmation and
 * fetches registration status, opening its dialog only if data came back.
 */
using System;
using System.Windows.Forms;

namespace FiscalConfigurationApp.Dialogs
{
    public partial class ServiceMenuDialog : Form
    {
        public ServiceMenuDialog()
        {
            InitializeComponent();
        }

        private void btnDocumentEditor_Click(object sender, EventArgs e)
        {
            // Close is queued rather than called, so it runs once messages are pumped, inside the
            // new modal loop.
            this.BeginInvoke(this.Close);
            new _regions.KG.DocumentEditorDialog().ShowDialog(MainForm.Instance);
        }

        private void btnLogs_Click(object sender, EventArgs e)
        {
            this.BeginInvoke(this.Close);
            // Show is modeless, so the handler returns at once and the queued Close runs right
            // after.
            new LogsDialog().Show(MainForm.Instance);
        }

        private void btnRestoreBackup_Click(object sender, EventArgs e)
        {
            this.BeginInvoke(this.Close);
            new RestoreBackupDialog().ShowDialog(MainForm.Instance);
        }

        private async void btnForceCloseFN_Click(object sender, EventArgs e)
        {
            string fmNumber = MainForm.Instance.FmNumber;
            DialogResult result = MessageBox.Show(this, $"Внимание! Принудительное закрытие ФН {fmNumber} предназначено лишь для разрешения конфликтов данных и должно использоваться лишь в крайних случаях. Продолжать?", "Внимание", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (result == DialogResult.Yes)
            {
                Newtonsoft.Json.Linq.JObject regData = await RequestHelper.MakeRequest(this, "commons/getRegistrationStatus/", new Newtonsoft.Json.Linq.JObject()
                {
                    ["fmNumber"] = fmNumber
                }, true, false, false, false);
                // On a null result nothing else happens and the menu stays open.
                if (regData != null)
                {
                    this.BeginInvoke(this.Close);
                    new _regions.KG.ForcedCloseFNDialog(regData).ShowDialog(MainForm.Instance);
                }
            }
        }

        private void btnInternalQueueParameters_Click(object sender, EventArgs e)
        {
            this.BeginInvoke(this.Close);
            new InternalQueueSettingsDialog().ShowDialog(MainForm.Instance);
        }

        private void btnUploadUpdate_Click(object sender, EventArgs e)
        {
            // The menu is neither closed nor replaced as owner, so the user returns to it
            // afterwards.
            new UploadUpdateDialog(MainForm.Instance.Platform).ShowDialog(this);
        }

        private void btnOverrideTaxRates_Click(object sender, EventArgs e)
        {
            new OverrideSettingsDialog().ShowDialog(this);
        }
    }
}

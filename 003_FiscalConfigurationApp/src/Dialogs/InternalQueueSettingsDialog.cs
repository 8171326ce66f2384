using System;
using System.Windows.Forms;
using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Dialogs
{
    /// <summary>
    /// Edits the internal receipt queue of the fiscal memory chosen in the main window: whether it
    /// uploads (internalReceiptUploadEnabled) and where to (internalReceiptUploadServer). An empty
    /// server is sent as is; the service then falls back to its global or built-in address.
    /// </summary>
    public partial class InternalQueueSettingsDialog : Form
    {
        private readonly string fmNumber;

        public InternalQueueSettingsDialog()
        {
            // Read once, so the values loaded and the values saved belong to the same module.
            fmNumber = MainForm.Instance?.FmNumber;

            InitializeComponent();

            Text += " (ФМ " + fmNumber + ")";
        }

        private async void InternalQueueSettingsDialog_Load(object sender, EventArgs e)
        {
            JObject response = await RequestHelper.MakeRequest(this, "config/getInternalQueueSettings/", new JObject
            {
                ["fmNumber"] = fmNumber
            }, true, true, false, false);

            // Without a reply nothing is known to edit, so Apply stays off rather than overwrite the
            // module's settings with empty fields.
            if (response == null)
            {
                btnOk.Enabled = false;
                return;
            }

            try
            {
                chkUploadEnabled.Checked = response.ContainsKey("internalReceiptUploadEnabled") && Helper.getBool(response, "internalReceiptUploadEnabled");
                txtUploadServer.Text = response.ContainsKey("internalReceiptUploadServer") ? Helper.getString(response, "internalReceiptUploadServer") ?? string.Empty : string.Empty;
            }
            catch (Exception ex)
            {
                MainForm.ShowError(ex, this);
            }
        }

        private async void btnOk_Click(object sender, EventArgs e)
        {
            try
            {
                var server = txtUploadServer.Text.Trim();
                if (!string.IsNullOrEmpty(server))
                {
                    // A malformed or relative address throws here and is shown below.
                    new Uri(server); // just for check
                }

                if (await RequestHelper.MakeRequest(this, "config/setInternalQueueSettings/", new JObject
                    {
                        ["fmNumber"] = fmNumber,
                        ["internalReceiptUploadEnabled"] = chkUploadEnabled.Checked,
                        ["internalReceiptUploadServer"] = server,
                    }, true, true, false, false) != null)
                {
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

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
    public partial class InternalQueueSettingsDialog : FmDialog
    {
        public InternalQueueSettingsDialog()
        {
            InitializeComponent();

            ShowFmNumber();
        }

        private async void InternalQueueSettingsDialog_Load(object sender, EventArgs e)
        {
            JObject response = await LoadSettings("config/getInternalQueueSettings/", btnOk);
            if (response == null)
                return;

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

                await SaveSettings("config/setInternalQueueSettings/", new JObject
                {
                    ["fmNumber"] = fmNumber,
                    ["internalReceiptUploadEnabled"] = chkUploadEnabled.Checked,
                    ["internalReceiptUploadServer"] = server,
                });
            }
            catch (Exception ex)
            {
                MainForm.ShowError(ex, this);
            }
        }
    }
}

using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Commons.Monitoring;
using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Dialogs
{
    /// <summary>
    /// Shows the service's recent log lines. It is opened without a modal loop, so it can stay
    /// open next to the main window; the lines are read on opening and on each refresh.
    /// </summary>
    public partial class LogsDialog : Form
    {
        public LogsDialog()
        {
            InitializeComponent();
        }

        private async void LogsDialog_Load(object sender, EventArgs e)
        {
            await LoadLogs();
        }

        private async void btnRefresh_Click(object sender, EventArgs e)
        {
            await LoadLogs();
        }

        /// <summary>
        /// The reply's "logs" holds items in the MonitoringLogItem form {type, date, logTag,
        /// message}, oldest first. A failed request leaves the lines shown so far.
        /// </summary>
        private async Task LoadLogs()
        {
            JObject response = await RequestHelper.MakeRequest(this, "config/getLogs/", null, true, true, false, false);

            if (response == null)
                return;

            try
            {
                var lines = Helper.getArray(response, "logs").OfType<JObject>()
                    .Select(MonitoringLogItem.FromJSON)
                    .Select(t => $"{t.Date.dateToString()} {t.Type} {(string.IsNullOrEmpty(t.LogTag) ? string.Empty : "[" + t.LogTag + "] ")}{t.Message}")
                    .ToArray();

                txtLogs.Lines = lines;
                // The newest line is the last one, so the view is scrolled to the end.
                txtLogs.SelectionStart = txtLogs.TextLength;
                txtLogs.ScrollToCaret();
            }
            catch (Exception ex)
            {
                MainForm.ShowError(ex, this);
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}

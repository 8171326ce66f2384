using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Dialogs
{
    /// <summary>
    /// A dialog about the fiscal memory chosen in the main window. Its number is read once, before
    /// the subclass's InitializeComponent, so everything the dialog loads and saves belongs to the
    /// same module.
    /// </summary>
    public class FmDialog : Form
    {
        protected readonly string fmNumber;

        protected FmDialog()
        {
            fmNumber = MainForm.Instance?.FmNumber;
        }

        /// <summary>
        /// Adds the module's number to the title the designer set.
        /// </summary>
        protected void ShowFmNumber()
        {
            Text += " (ФМ " + fmNumber + ")";
        }

        /// <summary>
        /// Asks for the module's settings with command. Without a reply nothing is known to edit,
        /// so okButton is switched off rather than overwrite the module's settings with empty
        /// fields, and null is returned.
        /// </summary>
        protected async Task<JObject> LoadSettings(string command, Button okButton)
        {
            JObject response = await RequestHelper.MakeRequest(this, command, new JObject
            {
                ["fmNumber"] = fmNumber
            }, true, true, false, false);

            if (response == null)
                okButton.Enabled = false;

            return response;
        }

        /// <summary>
        /// Sends data with command and closes the dialog with OK once the service took it.
        /// </summary>
        protected async Task SaveSettings(string command, JObject data)
        {
            if (await RequestHelper.MakeRequest(this, command, data, true, true, false, false) != null)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        protected void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }
}

using System;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Dialogs._regions.KG
{
    /// <summary>
    /// Forced closing of a fiscal memory, for data conflicts only. It shows the module the
    /// registration status named (commons/getRegistrationStatus reply) and asks for the cashier
    /// and, optionally, the tax portal login that the closing uses.
    /// </summary>
    public partial class ForcedCloseFNDialog : Form
    {
        private readonly string fmNumber;
        private readonly string registrationNumber;

        public ForcedCloseFNDialog(JObject regData)
        {
            InitializeComponent();

            fmNumber = regData["fmNumber"]?.ToString() ?? string.Empty;
            registrationNumber = regData["registrationNumber"]?.ToString() ?? string.Empty;

            txtFmNumber.Text = fmNumber;
            txtRegistrationNumber.Text = registrationNumber;

            // An unregistered module has a null registrationData; the fields then stay empty.
            if (regData["registrationData"] is JObject registrationData)
            {
                txtCompanyName.Text = registrationData["companyName"]?.ToString() ?? string.Empty;
                txtTin.Text = registrationData["userTIN"]?.ToString() ?? string.Empty;
                txtCashierName.Text = registrationData["cashierName"]?.ToString() ?? string.Empty;
                txtUsername.Text = registrationData["username"]?.ToString() ?? string.Empty;
            }
        }

        private async void btnCloseFN_Click(object sender, EventArgs e)
        {
            try
            {
                var cashierName = txtCashierName.Text.Trim();
                if (string.IsNullOrEmpty(cashierName))
                    throw new Exception("Введите имя кассира");

                if (MessageBox.Show(this, $"Закрыть ФН {fmNumber}? Это действие необратимо.", "Внимание",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;

                // Closing talks to the tax portal and prints a report, so the long timeout is asked
                // for.
                var response = await RequestHelper.MakeRequest(this, "config/forceCloseFN/", new JObject
                {
                    ["fmNumber"] = fmNumber,
                    ["registrationNumber"] = registrationNumber,
                    ["cashierName"] = cashierName,
                    ["username"] = txtUsername.Text.Trim(),
                    ["password"] = txtPassword.Text.Trim(),
                }, true, true, true, false);

                if (response != null)
                {
                    MainForm.ShowInfo($"ФН {fmNumber} закрыт.", this);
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

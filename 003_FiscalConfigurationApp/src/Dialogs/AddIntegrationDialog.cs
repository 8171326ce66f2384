using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace FiscalConfigurationApp.Dialogs
{
    /// <summary>
    /// Asks for the type and the identifier of a new integration. Read IntegrationType and
    /// IntegrationName only after ShowDialog returns OK.
    /// </summary>
    public partial class AddIntegrationDialog : Form
    {
        /// <summary>
        /// The types the Windows service builds (IntegrationManager); the SNK terminal panel is
        /// offered only for an Android device, since the Windows service has no such integration.
        /// </summary>
        private static readonly KeyValuePair<string, string>[] CommonTypes =
        {
            new KeyValuePair<string, string>("rkeeper", "R-Keeper"),
            new KeyValuePair<string, string>("belvaza", "Belvaza"),
            new KeyValuePair<string, string>("moy_sklad", "МойСклад"),
        };

        private static readonly KeyValuePair<string, string>[] AndroidTypes =
        {
            new KeyValuePair<string, string>("snkterminal", "SNK терминал"),
        };

        public AddIntegrationDialog(string platform)
        {
            InitializeComponent();

            cmbType.DataSource = ("android".Equals(platform) ? CommonTypes.Concat(AndroidTypes) : CommonTypes).ToList();
        }

        public string IntegrationType { get; private set; }

        /// <summary>
        /// The identifier of the new integration, trimmed and never empty.
        /// </summary>
        public string IntegrationName { get; private set; }

        private void cmbType_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The type is offered as the identifier until the user types one of their own.
            if (string.IsNullOrEmpty(txtName.Text.Trim()) || CommonTypes.Concat(AndroidTypes).Any(t => t.Key == txtName.Text))
                txtName.Text = cmbType.SelectedValue as string ?? string.Empty;
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            var name = txtName.Text.Trim();

            // Without a type or an identifier the dialog stays open.
            if (cmbType.SelectedIndex < 0 || string.IsNullOrEmpty(name))
                return;

            IntegrationType = (string)cmbType.SelectedValue;
            IntegrationName = name;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }
}

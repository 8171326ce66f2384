using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Commons.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Dialogs._regions.KG
{
    /// <summary>
    /// Service editor for the document archive of the fiscal memory chosen in the main window.
    /// The list comes from reports/getDocuments for the chosen days; the selected document is
    /// shown as the JSON the service keeps for it and can be written back after editing, to
    /// resolve data conflicts.
    /// </summary>
    public partial class DocumentEditorDialog : FmDialog
    {
        /// <summary>
        /// The document shown in the editor; null while none is loaded, which keeps Save off.
        /// </summary>
        private long? currentId;
        /// <summary>
        /// Set while the list is refilled, so the selection changes it causes load nothing.
        /// </summary>
        private bool fillingList;

        public DocumentEditorDialog()
        {
            InitializeComponent();

            ShowFmNumber();
            dtFrom.Value = DateTime.Today;
            dtTo.Value = DateTime.Today;
        }

        private async void DocumentEditorDialog_Load(object sender, EventArgs e)
        {
            await LoadDocuments();
        }

        private async void btnLoad_Click(object sender, EventArgs e)
        {
            await LoadDocuments();
        }

        private async Task LoadDocuments()
        {
            // Whole days: from the start of the first to the last second of the second.
            JObject response = await RequestHelper.MakeRequest(this, "reports/getDocuments/", new JObject
            {
                ["fmNumber"] = fmNumber,
                ["dateFrom"] = dtFrom.Value.Date.dateToString(),
                ["dateTo"] = dtTo.Value.Date.AddDays(1).AddSeconds(-1).dateToString(),
            }, true, true, false, false);

            if (response == null)
                return;

            try
            {
                fillingList = true;
                grdDocuments.Rows.Clear();
                foreach (JObject item in Helper.getArray(response, "documents").OfType<JObject>())
                {
                    int index = grdDocuments.Rows.Add(Helper.getString(item, "docId"), Helper.getString(item, "type"),
                        Helper.getString(item, "date"), Helper.getString(item, "amount"));
                    grdDocuments.Rows[index].Tag = Helper.getLong(item, "id");
                }
                grdDocuments.ClearSelection();
            }
            catch (Exception ex)
            {
                MainForm.ShowError(ex, this);
            }
            finally
            {
                fillingList = false;
            }

            ShowDocument(null, null);
        }

        private async void grdDocuments_SelectionChanged(object sender, EventArgs e)
        {
            if (fillingList || grdDocuments.SelectedRows.Count == 0)
                return;

            long id = (long)grdDocuments.SelectedRows[0].Tag;

            JObject response = await RequestHelper.MakeRequest(this, "config/getDocument/", new JObject
            {
                ["fmNumber"] = fmNumber,
                ["id"] = id,
            }, true, true, false, false);

            // A reply for a row that is no longer selected is dropped.
            if (grdDocuments.SelectedRows.Count == 0 || (long)grdDocuments.SelectedRows[0].Tag != id)
                return;

            try
            {
                ShowDocument(response == null ? null : id, response == null ? null : Helper.getObject(response, "document", true));
            }
            catch (Exception ex)
            {
                ShowDocument(null, null);
                MainForm.ShowError(ex, this);
            }
        }

        private void ShowDocument(long? id, JObject document)
        {
            currentId = id;
            txtDocument.Text = document?.ToString(Formatting.Indented) ?? string.Empty;
            txtDocument.ReadOnly = id == null;
            btnSave.Enabled = id != null;
        }

        private async void btnSave_Click(object sender, EventArgs e)
        {
            if (currentId == null)
                return;

            try
            {
                // Invalid JSON throws here and nothing is sent.
                JObject document = JObject.Parse(txtDocument.Text);

                if (MessageBox.Show(this, "Сохранить изменения в документе? Исправление документов предназначено лишь для разрешения конфликтов данных.", "Внимание",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;

                if (await RequestHelper.MakeRequest(this, "config/setDocument/", new JObject
                    {
                        ["fmNumber"] = fmNumber,
                        ["id"] = currentId.Value,
                        ["document"] = document,
                    }, true, true, false, false) != null)
                {
                    MainForm.ShowInfo("Документ сохранён.", this);
                    await LoadDocuments();
                }
            }
            catch (Exception ex)
            {
                MainForm.ShowError(ex, this);
            }
        }
    }
}

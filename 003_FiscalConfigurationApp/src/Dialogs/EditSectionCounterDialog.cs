/*
 * Creates or edits a section counter for the device given by fmNumber. With data present, the
 * constructor fills the fields and records the original id in oldId. The OK handler validates the
 * input and sends it to the addOrEditSectionCounter endpoint. On success it reloads the main
 * form's counter list and then closes. The payment type list is bound as key/value pairs: the
 * combo shows Value and returns Key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Dialogs
{
    public partial class EditSectionCounterDialog : System.Windows.Forms.Form
    {
        public EditSectionCounterDialog(string fmNumber, JObject data, IDictionary<int, string> paymentTypes,
            JArray map)
        {
            this.fmNumber = fmNumber;

            InitializeComponent();

            this.cmbPaymentType.DataSource = paymentTypes.ToList();
            try
            {
                // Null data means a new counter; oldId then stays null.
                if (data != null)
                {
                    // oldId keeps the id as loaded, so a changed id can still be matched on save.
                    oldId = Helper.getInt(data, "id");
                    this.txtID.Value = oldId.Value;
                    this.txtName.Text = Helper.getString(data, "name");
                    this.cmbPaymentType.SelectedValue = Helper.getInt(data, "paymentType");
                    // A negative map means none and leaves the box blank. Each map is read in its
                    // own try, so one failing read doesn't skip the other.
                    try
                    {
                        var t = Helper.getInt(data, "cashSectionMap");
                        if (t >= 0)
                        {
                            this.txtCashMap.Text = t.ToString();
                        }
                    }
                    catch
                    {

                    }
                    try
                    {
                        var t = Helper.getInt(data, "cashlessSectionMap");
                        if (t >= 0)
                        {
                            this.txtCashlessMap.Text = t.ToString();
                        }
                    }
                    catch
                    {

                    }
                }
            }
            catch
            {

            }

        }

        private async void btnOk_Click(object sender, EventArgs e)
        {
            try
            {
                // Validation failures are thrown and shown through the catch below, and the dialog
                // stays open.
                var name = txtName.Text.Trim();
                if (string.IsNullOrEmpty(name))
                {
                    throw new Exception("Введите наименование счётчика");
                }
                if (cmbPaymentType.SelectedIndex < 0)
                {
                    throw new Exception("Выберите тип платежа");
                }

                var cashMap = txtCashMap.Text.Trim();
                var cashlessMap = txtCashlessMap.Text.Trim();

                JObject param = new JObject()
                {
                    { "fmNumber", fmNumber },
                    { "id" , (int)txtID.Value},
                    { "name", name },
                    { "paymentType", (int)cmbPaymentType.SelectedValue },
                    { "cashSectionMap", string.IsNullOrEmpty(cashMap) ? -1 : int.Parse(cashMap)},
                    { "cashlessSectionMap", string.IsNullOrEmpty(cashlessMap) ? -1 : int.Parse(cashlessMap)},
                };

                // oldId is sent only when editing.
                if (oldId.HasValue)
                {
                    param["oldId"] = oldId.Value;
                }

                if (await RequestHelper.MakeRequest(this, "config/addOrEditSectionCounter/", param) != null)
                {
                    // The main list is reloaded before closing so it shows the saved counter.
                    await MainForm.Instance.LoadSectionCounters();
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
            Close();
        }

    }
}

using System;
using System.Windows.Forms;
using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Dialogs
{
    /// <summary>
    /// Edits the tax-rate overrides of the fiscal memory chosen in the main window: each row says
    /// that items of one calculation type get the rate with the given code instead of their own
    /// VAT or sales-tax (ST) rate. The service keeps them as overrideTaxRates [{type, code,
    /// calcType}].
    /// </summary>
    public partial class OverrideSettingsDialog : FmDialog
    {
        public OverrideSettingsDialog()
        {
            InitializeComponent();

            ShowFmNumber();
        }

        private async void OverrideSettingsDialog_Load(object sender, EventArgs e)
        {
            // Without a reply, saving would replace the module's overrides with an empty list.
            JObject response = await LoadSettings("config/getOverrideSettings/", btnOk);
            if (response == null)
                return;

            try
            {
                grdOverrides.Rows.Clear();

                // A missing or null list means no overrides.
                JArray overrides = response.ContainsKey("overrideTaxRates") ? Helper.getArray(response, "overrideTaxRates") : null;
                if (overrides == null)
                    return;

                foreach (JObject item in overrides.OfType<JObject>())
                {
                    grdOverrides.Rows.Add(Helper.getString(item, "type"), Helper.getString(item, "code"), Helper.getString(item, "calcType"));
                }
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
                var overrides = new JArray();

                foreach (DataGridViewRow row in grdOverrides.Rows)
                {
                    if (row.IsNewRow)
                        continue;

                    var type = row.Cells[colType.Index].Value?.ToString();
                    if (type != "VAT" && type != "ST")
                        throw new Exception($"Строка {row.Index + 1}: выберите налог");

                    if (!byte.TryParse(row.Cells[colCode.Index].Value?.ToString()?.Trim(), out byte code))
                        throw new Exception($"Строка {row.Index + 1}: код ставки должен быть числом от 0 до 255");

                    if (!int.TryParse(row.Cells[colCalcType.Index].Value?.ToString()?.Trim(), out int calcType))
                        throw new Exception($"Строка {row.Index + 1}: тип расчёта должен быть числом");

                    overrides.Add(new JObject
                    {
                        ["type"] = type,
                        ["code"] = code,
                        ["calcType"] = calcType,
                    });
                }

                await SaveSettings("config/setOverrideSettings/", new JObject
                {
                    ["fmNumber"] = fmNumber,
                    ["overrideTaxRates"] = overrides,
                });
            }
            catch (Exception ex)
            {
                MainForm.ShowError(ex, this);
            }
        }
    }
}

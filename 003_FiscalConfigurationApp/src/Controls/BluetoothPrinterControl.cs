/*
 * Edits a Bluetooth printer's JSON config. SetOptions fills the printer list from the "printers"
 * array. SetConfig then selects from that list, so it must run after SetOptions. GetConfig checks
 * every field and writes them back.
 */
using Commons.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Windows.Forms;

namespace FiscalConfigurationApp.Controls
{
    public partial class BluetoothPrinterControl : UserControl, IPrinterControl
    {
        public BluetoothPrinterControl()
        {
            InitializeComponent();
        }

        public void SetOptions(JObject options)
        {
            cmbPrinterName.Items.Clear();
            cmbPrinterName.Items.AddRange(
                ((JArray)options["printers"])
                .Select(t => t["name"].ToString()).ToArray()
                );
        }

        public void SetConfig(JObject config)
        {
            // A name not in the list leaves no selection, so GetConfig reports that no printer is
            // chosen.
            cmbPrinterName.SelectedItem = config.Value<string>("printerName");
            // For example, 58 is shown as "58мм".
            cmbPaperWidth.Text = config.Value<string>("paperWidthMm") + "мм";
            // The item order here is graphic first and text second, the reverse of the Atol
            // control.
            cmbMode.SelectedIndex = config.Value<string>("mode") switch
            {
                "graphic" => 0,
                "text" => 1,
                _ => -1,
            };
            cmbCharset.Text = config.Value<string>("charset");
            // The cast drops any fraction (12.7 becomes 12). A value outside the control's 0–50
            // range throws.
            nmbPaperFeed.Value = (int)config.Value<decimal>("paperFeedMm");
            chkCutPaper.Checked = config.Value<bool>("cutPaper");
        }

        public void GetConfig(JObject config)
        {
            if (cmbPrinterName.SelectedItem == null)
            {
                throw new Exception("Не выбрано имя принтера");
            }
            // Trimming the trailing 'м' turns "58мм" into "58". Text that is not a whole number
            // makes int.Parse throw.
            var paperWidthMm = int.Parse(cmbPaperWidth.Text.Trim().TrimEnd('м'));
            if (paperWidthMm > 100 || paperWidthMm < 30)
            {
                throw new Exception("Ширина бумаги ожидается между 30мм и 100мм");
            }
            if (cmbMode.SelectedItem == null)
            {
                throw new Exception("Выберите режим");
            }
            var charset = cmbCharset.Text;
            if (string.IsNullOrEmpty(charset))
            {
                throw new Exception("Выберите кодировку");
            }
            var mode = cmbMode.SelectedIndex switch
            {
                0 => "graphic",
                1 => "text",
                _ => "graphic",
            };

            config["printerName"] = cmbPrinterName.SelectedItem.ToString();
            config["mode"] = mode;
            config["charset"] = charset;
            config["paperWidthMm"] = paperWidthMm;
            // Stored as the control's decimal value; SetConfig reads it back as a decimal.
            config["paperFeedMm"] = nmbPaperFeed.Value;
            config["cutPaper"] = chkCutPaper.Checked;
        }
    }
}

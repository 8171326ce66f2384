/*
 * Edits printer settings inside a JObject supplied by the caller: printer name, paper width in
 * millimetres, contrast, ESC/POS mode and an end delay. SetOptions should run before SetConfig.
 * The printer combo is a drop-down list filled from the names in the options' printers array, and
 * SelectedItem can only pick one of them. GetConfig writes into the object it is given and removes
 * paperWidthMm and printerContrast when they are at their defaults, so earlier values do not
 * remain.
 */
using Commons.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Controls;

public class WindowsPrinterControl : UserControl, IPrinterControl
{
    private ComboBox cmbPrinterName;
    private Label label1;
    private Label label2;
    private ComboBox cmbPaperWidth;
    private NumericUpDown txtContrast;
    private Label label3;
    private CheckBox chkUseEscPos;
    private Label label4;
    private NumericUpDown nmbEndDelay;
    private System.ComponentModel.IContainer components = null;

    public WindowsPrinterControl()
    {
        InitializeComponent();
    }

    public void SetOptions(JObject options)
    {
        // printerName
        cmbPrinterName.Items.Clear();
        cmbPrinterName.Items.AddRange(Helper.getArray(options, "printers").OfType<JObject>().Select(t => Helper.getString(t, "name")).ToArray());
    }

    public void SetConfig(JObject config)
    {
        // A name that is not in the list leaves nothing selected, and GetConfig then throws until
        // a printer is picked.
        cmbPrinterName.SelectedItem = Helper.getString(config, "printerName");
        if (config.ContainsKey("paperWidthMm"))
        {
            cmbPaperWidth.Text = Helper.getInt(config, "paperWidthMm") + "мм";
        }
        else
        {
            cmbPaperWidth.SelectedIndex = 0;
        }
        if (config.ContainsKey("printerContrast"))
        {
            // The value must fall within the up-down's range of 0 to 3.
            txtContrast.Value = (decimal)Helper.getDouble(config, "printerContrast");
        }
        if (config.ContainsKey("useEscPos"))
        {
            chkUseEscPos.Checked = Helper.getBool(config, "useEscPos");
        }
        if (config.ContainsKey("endDelay"))
        {
            nmbEndDelay.Value = Helper.getInt(config, "endDelay");
        }
    }

    public void GetConfig(JObject config)
    {
        if (cmbPrinterName.SelectedItem == null)
        {
            throw new Exception("Не выбрано имя принтера");
        }
        config["printerName"] = cmbPrinterName.SelectedItem.ToString();
        if (cmbPaperWidth.SelectedIndex != 0)
        {
            // The мм suffix is trimmed before parsing, so "72мм" gives 72. Text with no number
            // makes int.Parse throw.
            var width = int.Parse(cmbPaperWidth.Text.Trim().TrimEnd('м'));
            if (width > 100 || width < 30)
            {
                throw new Exception("Ширина бумаги ожидается между 30мм и 100мм");
            }
            config["paperWidthMm"] = width;
        }
        else
        {
            if (config.ContainsKey("paperWidthMm"))
            {
                config.Remove("paperWidthMm");
            }
        }

        // A contrast of exactly 1.0, the designer default, counts as unset and drops the key.
        if (txtContrast.Value > 1.0M || txtContrast.Value < 1.0M)
        {
            config["printerContrast"] = (double)txtContrast.Value;
        }
        else
        {
            if (config.ContainsKey("printerContrast"))
            {
                config.Remove("printerContrast");
            }
        }

        config["useEscPos"] = chkUseEscPos.Checked;
        config["endDelay"] = (int)nmbEndDelay.Value;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        cmbPrinterName = new ComboBox();
        label1 = new Label();
        label2 = new Label();
        cmbPaperWidth = new ComboBox();
        txtContrast = new NumericUpDown();
        label3 = new Label();
        chkUseEscPos = new CheckBox();
        label4 = new Label();
        nmbEndDelay = new NumericUpDown();
        ((System.ComponentModel.ISupportInitialize)txtContrast).BeginInit();
        ((System.ComponentModel.ISupportInitialize)nmbEndDelay).BeginInit();
        SuspendLayout();
        // 
        // cmbPrinterName
        // 
        cmbPrinterName.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbPrinterName.FormattingEnabled = true;
        cmbPrinterName.Location = new Point(105, 3);
        cmbPrinterName.Name = "cmbPrinterName";
        cmbPrinterName.Size = new Size(190, 23);
        cmbPrinterName.TabIndex = 1;
        // 
        // label1
        // 
        label1.AutoSize = true;
        label1.Location = new Point(10, 6);
        label1.Name = "label1";
        label1.Size = new Size(89, 15);
        label1.TabIndex = 5;
        label1.Text = "Имя принтера:";
        // 
        // label2
        // 
        label2.AutoSize = true;
        label2.Location = new Point(1, 34);
        label2.Name = "label2";
        label2.Size = new Size(98, 15);
        label2.TabIndex = 9;
        label2.Text = "Ширина бумаги:";
        // 
        // cmbPaperWidth
        // 
        cmbPaperWidth.FormattingEnabled = true;
        cmbPaperWidth.Items.AddRange(new object[] { "(по умолчанию)", "78мм", "75мм", "72мм", "68мм", "65мм", "58мм", "48мм" });
        cmbPaperWidth.Location = new Point(105, 32);
        cmbPaperWidth.Name = "cmbPaperWidth";
        cmbPaperWidth.Size = new Size(190, 23);
        cmbPaperWidth.TabIndex = 2;
        // 
        // txtContrast
        // 
        txtContrast.DecimalPlaces = 1;
        txtContrast.Increment = new decimal(new int[] { 1, 0, 0, 65536 });
        txtContrast.Location = new Point(105, 61);
        txtContrast.Maximum = new decimal(new int[] { 3, 0, 0, 0 });
        txtContrast.Name = "txtContrast";
        txtContrast.Size = new Size(83, 23);
        txtContrast.TabIndex = 10;
        txtContrast.Value = new decimal(new int[] { 1, 0, 0, 0 });
        // 
        // label3
        // 
        label3.AutoSize = true;
        label3.Location = new Point(39, 63);
        label3.Name = "label3";
        label3.Size = new Size(60, 15);
        label3.TabIndex = 9;
        label3.Text = "Контраст:";
        // 
        // chkUseEscPos
        // 
        chkUseEscPos.AutoSize = true;
        chkUseEscPos.Location = new Point(106, 92);
        chkUseEscPos.Name = "chkUseEscPos";
        chkUseEscPos.Size = new Size(171, 19);
        chkUseEscPos.TabIndex = 11;
        chkUseEscPos.Text = "Печать в режиме ESC/POS";
        chkUseEscPos.UseVisualStyleBackColor = true;
        // 
        // label4
        // 
        label4.AutoSize = true;
        label4.Location = new Point(4, 115);
        label4.Name = "label4";
        label4.Size = new Size(95, 15);
        label4.TabIndex = 9;
        label4.Text = "Задержка ножа:";
        // 
        // nmbEndDelay
        // 
        nmbEndDelay.Increment = new decimal(new int[] { 100, 0, 0, 0 });
        nmbEndDelay.Location = new Point(105, 113);
        nmbEndDelay.Maximum = new decimal(new int[] { 10000, 0, 0, 0 });
        nmbEndDelay.Name = "nmbEndDelay";
        nmbEndDelay.Size = new Size(120, 23);
        nmbEndDelay.TabIndex = 12;
        nmbEndDelay.Value = new decimal(new int[] { 400, 0, 0, 0 });
        // 
        // WindowsPrinterControl
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(nmbEndDelay);
        Controls.Add(chkUseEscPos);
        Controls.Add(txtContrast);
        Controls.Add(label4);
        Controls.Add(label3);
        Controls.Add(label2);
        Controls.Add(cmbPaperWidth);
        Controls.Add(label1);
        Controls.Add(cmbPrinterName);
        Name = "WindowsPrinterControl";
        Size = new Size(334, 150);
        ((System.ComponentModel.ISupportInitialize)txtContrast).EndInit();
        ((System.ComponentModel.ISupportInitialize)nmbEndDelay).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}

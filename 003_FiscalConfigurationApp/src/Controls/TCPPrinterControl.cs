/*
 * Edits the settings of a printer given by address and port number, copying values between a
 * JObject and its inputs. SetConfig loads saved values, and GetConfig checks the inputs before
 * writing them back under the same keys. SetOptions ignores its argument, since this panel has no
 * list to fill from the host.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
namespace FiscalConfigurationApp.Controls;

public class TCPPrinterControl : UserControl, IPrinterControl
{
    private Label label1;
    private Label label2;
    private ComboBox cmbPaperWidth;
    private Label label3;
    private ComboBox cmbCharset;
    private Label label4;
    private ComboBox cmbMode;
    private CheckBox chkCutPaper;
    private NumericUpDown nmbPaperFeed;
    private Label label5;
    private Label label6;
    private NumericUpDown nmbPrinterPort;
    private TextBox txtPrinterAddress;
    private System.ComponentModel.IContainer components = null;

    public TCPPrinterControl()
    {
        InitializeComponent();
    }

    public void SetOptions(JObject options)
    {
    }

    public void SetConfig(JObject config)
    {
        txtPrinterAddress.Text = config.Value<string>("printerAddress");
        // The spinner accepts 1 to 65535, so a stored port outside that range throws.
        nmbPrinterPort.Value = config.Value<int>("printerPort");
        cmbPaperWidth.Text = config.Value<string>("paperWidthMm") + "мм";
        // The index order follows the items Графический, Текстовый. Unknown values leave nothing
        // selected, which GetConfig rejects.
        cmbMode.SelectedIndex = config.Value<string>("mode") switch
        {
            "graphic" => 0,
            "text" => 1,
            _ => -1,
        };
        cmbCharset.Text = config.Value<string>("charset");
        // Truncates the decimal, so 7.9 gives 7. The spinner's range is 0 to 50.
        nmbPaperFeed.Value = (int)config.Value<decimal>("paperFeedMm");
        chkCutPaper.Checked = config.Value<bool>("cutPaper");
    }

    public void GetConfig(JObject config)
    {
        string printerAddress = txtPrinterAddress.Text.Trim();
        if (string.IsNullOrEmpty(printerAddress))
        {
            throw new Exception("Не указан адрес принтера");
        }
        // Strips the "мм" suffix and keeps widths from 30 to 100: "80мм" gives 80, while "120мм"
        // is rejected.
        int paperWidthMm = int.Parse(cmbPaperWidth.Text.Trim().TrimEnd('м'));
        if (paperWidthMm > 100 || paperWidthMm < 30)
        {
            throw new Exception("Ширина бумаги ожидается между 30мм и 100мм");
        }
        if (cmbMode.SelectedItem == null)
        {
            throw new Exception("Выберите режим");
        }
        // This combo is editable, so any non-empty typed charset is accepted, not only the listed
        // ones.
        string charset = cmbCharset.Text;
        if (string.IsNullOrEmpty(charset))
        {
            throw new Exception("Выберите кодировку");
        }
        string mode = cmbMode.SelectedIndex switch
        {
            1 => "text",
            2 => "graphic",
            _ => "graphic",
        };

        // Nothing is written unless every check above has passed.
        config["printerAddress"] = printerAddress;
        config["printerPort"] = (int)nmbPrinterPort.Value;
        config["mode"] = mode;
        config["charset"] = charset;
        config["paperWidthMm"] = paperWidthMm;
        config["paperFeedMm"] = nmbPaperFeed.Value;
        config["cutPaper"] = chkCutPaper.Checked;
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
        label1 = new Label();
        label2 = new Label();
        cmbPaperWidth = new ComboBox();
        label3 = new Label();
        cmbCharset = new ComboBox();
        label4 = new Label();
        cmbMode = new ComboBox();
        chkCutPaper = new CheckBox();
        nmbPaperFeed = new NumericUpDown();
        label5 = new Label();
        label6 = new Label();
        nmbPrinterPort = new NumericUpDown();
        txtPrinterAddress = new TextBox();
        ((System.ComponentModel.ISupportInitialize)nmbPaperFeed).BeginInit();
        ((System.ComponentModel.ISupportInitialize)nmbPrinterPort).BeginInit();
        SuspendLayout();

        label1.AutoSize = true;
        label1.Location = new Point(8, 12);
        label1.Name = "label1";
        label1.Size = new Size(98, 15);
        label1.TabIndex = 5;
        label1.Text = "Адрес принтера:";

        label2.AutoSize = true;
        label2.Location = new Point(1, 124);
        label2.Name = "label2";
        label2.Size = new Size(98, 15);
        label2.TabIndex = 7;
        label2.Text = "Ширина бумаги:";

        cmbPaperWidth.FormattingEnabled = true;
        cmbPaperWidth.Items.AddRange(new object[] { "78мм", "75мм", "72мм", "68мм", "65мм", "58мм", "48мм" });
        cmbPaperWidth.Location = new Point(105, 122);
        cmbPaperWidth.Name = "cmbPaperWidth";
        cmbPaperWidth.Size = new Size(74, 23);
        cmbPaperWidth.TabIndex = 4;

        label3.AutoSize = true;
        label3.Location = new Point(30, 96);
        label3.Name = "label3";
        label3.Size = new Size(69, 15);
        label3.TabIndex = 9;
        label3.Text = "Кодировка:";

        cmbCharset.FormattingEnabled = true;
        cmbCharset.Items.AddRange(new object[] { "win-1251", "Cp866" });
        cmbCharset.Location = new Point(105, 93);
        cmbCharset.Name = "cmbCharset";
        cmbCharset.Size = new Size(190, 23);
        cmbCharset.TabIndex = 3;

        label4.AutoSize = true;
        label4.Location = new Point(51, 63);
        label4.Name = "label4";
        label4.Size = new Size(48, 15);
        label4.TabIndex = 11;
        label4.Text = "Режим:";

        cmbMode.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbMode.FormattingEnabled = true;
        cmbMode.Items.AddRange(new object[] { "Графический", "Текстовый" });
        cmbMode.Location = new Point(105, 63);
        cmbMode.Name = "cmbMode";
        cmbMode.Size = new Size(190, 23);
        cmbMode.TabIndex = 2;

        chkCutPaper.AutoSize = true;
        chkCutPaper.Location = new Point(105, 181);
        chkCutPaper.Name = "chkCutPaper";
        chkCutPaper.Size = new Size(103, 19);
        chkCutPaper.TabIndex = 6;
        chkCutPaper.Text = "Резать бумагу";
        chkCutPaper.UseVisualStyleBackColor = true;

        nmbPaperFeed.Increment = 5;
        nmbPaperFeed.Location = new Point(105, 152);
        nmbPaperFeed.Maximum = 50;
        nmbPaperFeed.Name = "nmbPaperFeed";
        nmbPaperFeed.Size = new Size(74, 23);
        nmbPaperFeed.TabIndex = 5;
        nmbPaperFeed.Value = 10;

        label5.AutoSize = true;
        label5.Location = new Point(9, 154);
        label5.Name = "label5";
        label5.Size = new Size(90, 15);
        label5.TabIndex = 15;
        label5.Text = "Промотка, мм:";

        label6.AutoSize = true;
        label6.Location = new Point(10, 38);
        label6.Name = "label6";
        label6.Size = new Size(93, 15);
        label6.TabIndex = 5;
        label6.Text = "Порт принтера:";

        nmbPrinterPort.Increment = 5;
        nmbPrinterPort.Location = new Point(105, 36);
        nmbPrinterPort.Maximum = 65535;
        nmbPrinterPort.Minimum = 1;
        nmbPrinterPort.Name = "nmbPrinterPort";
        nmbPrinterPort.Size = new Size(74, 23);
        nmbPrinterPort.TabIndex = 1;
        nmbPrinterPort.Value = 9100;

        txtPrinterAddress.Location = new Point(105, 7);
        txtPrinterAddress.Name = "txtPrinterAddress";
        txtPrinterAddress.Size = new Size(190, 23);
        txtPrinterAddress.TabIndex = 0;
        txtPrinterAddress.Text = "192.168.1.95";

        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(txtPrinterAddress);
        Controls.Add(nmbPrinterPort);
        Controls.Add(label5);
        Controls.Add(nmbPaperFeed);
        Controls.Add(chkCutPaper);
        Controls.Add(label4);
        Controls.Add(cmbMode);
        Controls.Add(label3);
        Controls.Add(cmbCharset);
        Controls.Add(label2);
        Controls.Add(cmbPaperWidth);
        Controls.Add(label6);
        Controls.Add(label1);
        Name = "TCPPrinterControl";
        Size = new Size(334, 222);
        ((System.ComponentModel.ISupportInitialize)nmbPaperFeed).EndInit();
        ((System.ComponentModel.ISupportInitialize)nmbPrinterPort).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}

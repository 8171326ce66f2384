/*
 * Edits the settings of a serial receipt printer as a WinForms panel that copies values between a
 * JObject and its inputs. The host fills the port list with SetOptions, then loads saved values
 * with SetConfig, then reads the edits back with GetConfig. GetConfig checks each input and writes
 * it back under the same keys. Combo indices map to the stored strings "text"/"graphic" and
 * "none"/"half"/"full".
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
namespace FiscalConfigurationApp.Controls;

public class ShtrikhMPrinterControl : UserControl, IPrinterControl
{
    private ComboBox cmbPortName;
    private Label label1;
    private Label label2;
    private ComboBox cmbPaperWidth;
    private Label label3;
    private ComboBox cmbCharset;
    private Label label4;
    private ComboBox cmbBaudRate;
    private NumericUpDown nmbPaperFeed;
    private Label label5;
    private ComboBox cmbMode;
    private Label label6;
    private Label label7;
    private ComboBox cmbCutMode;
    private CheckBox chkQrGraphicMode;
    private System.ComponentModel.IContainer components = null;

    public ShtrikhMPrinterControl()
    {
        InitializeComponent();
    }

    public void SetOptions(JObject options)
    {
        cmbPortName.Items.Clear();
        // Each "ports" entry must carry a "name". The list is replaced rather than appended, and
        // SetConfig can only select names loaded here.
        cmbPortName.Items.AddRange(((JArray)options["ports"]).Select(t => t["name"].ToString()).ToArray());
    }

    public void SetConfig(JObject config)
    {
        cmbPortName.SelectedItem = config.GetValue("portName").ToString();
        cmbBaudRate.Text = config.GetValue("baudRate").ToString();
        cmbPaperWidth.Text = config.GetValue("paperWidthMm").ToString() + "мм";
        // An unknown mode leaves nothing selected, which GetConfig then rejects.
        cmbMode.SelectedIndex = config.GetValue("mode").ToString() switch
        {
            "text" => 0,
            "graphic" => 1,
            _ => -1,
        };
        cmbCharset.Text = config.GetValue("charset").ToString();
        // The decimal is truncated (12.7 gives 12), and a value outside the spinner's 0 to 50
        // range throws.
        nmbPaperFeed.Value = (int)config.GetValue("paperFeedLn").ToObject<decimal>();
        // The index order matches the items Нет, Частичная, Полная, and unknown values fall back
        // to none.
        cmbCutMode.SelectedIndex = config.GetValue("cutMode").ToString() switch
        {
            "half" => 1,
            "full" => 2,
            _ => 0, // none
        };
        chkQrGraphicMode.Checked = config.GetValue("qrGraphicMode").ToObject<bool>();
    }

    public void GetConfig(JObject config)
    {
        if (cmbPortName.SelectedItem == null)
        {
            throw new Exception("Не выбрано имя порта");
        }
        // Trim removes the trailing space of the "921600 " item. Empty or non-numeric text throws
        // FormatException before the zero check is reached.
        int baudRate = int.Parse(cmbBaudRate.Text.Trim());
        if (baudRate == 0)
        {
            throw new Exception("Не выбрана скорость порта");
        }
        if (cmbMode.SelectedItem == null)
        {
            throw new Exception("Выберите режим");
        }
        string charset = cmbCharset.Text;
        if (string.IsNullOrEmpty(charset))
        {
            throw new Exception("Выберите кодировку");
        }
        // Strips the "мм" suffix, so "58мм" gives 58. Text without digits throws FormatException.
        int paperWidthMm = int.Parse(cmbPaperWidth.Text.Trim().TrimEnd('м'));
        if (paperWidthMm > 100 || paperWidthMm < 30)
        {
            throw new Exception("Ширина бумаги ожидается между 30мм и 100мм");
        }
        if (cmbCutMode.SelectedItem == null)
        {
            throw new Exception("Выберите режим отрезки");
        }

        string mode = cmbMode.SelectedIndex switch
        {
            0 => "text",
            1 => "graphic",
            _ => "text",
        };
        string cutMode = cmbCutMode.SelectedIndex switch
        {
            1 => "half",
            2 => "full",
            _ => "none",
        };

        // Writing starts only after every check has passed, so a rejected input leaves the
        // caller's config untouched.
        config["portName"] = cmbPortName.SelectedItem.ToString();
        config["baudRate"] = baudRate;
        config["mode"] = mode;
        config["charset"] = charset;
        config["paperWidthMm"] = paperWidthMm;
        config["paperFeedLn"] = nmbPaperFeed.Value;
        config["cutMode"] = cutMode;
        config["qrGraphicMode"] = chkQrGraphicMode.Checked;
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
        cmbPortName = new ComboBox();
        label1 = new Label();
        label2 = new Label();
        cmbPaperWidth = new ComboBox();
        label3 = new Label();
        cmbCharset = new ComboBox();
        label4 = new Label();
        cmbBaudRate = new ComboBox();
        nmbPaperFeed = new NumericUpDown();
        label5 = new Label();
        cmbMode = new ComboBox();
        label6 = new Label();
        label7 = new Label();
        cmbCutMode = new ComboBox();
        chkQrGraphicMode = new CheckBox();
        ((System.ComponentModel.ISupportInitialize)nmbPaperFeed).BeginInit();
        SuspendLayout();

        cmbPortName.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbPortName.FormattingEnabled = true;
        cmbPortName.Location = new Point(105, 3);
        cmbPortName.Name = "cmbPortName";
        cmbPortName.Size = new Size(190, 23);
        cmbPortName.TabIndex = 0;

        label1.AutoSize = true;
        label1.Location = new Point(30, 6);
        label1.Name = "label1";
        label1.Size = new Size(69, 15);
        label1.TabIndex = 5;
        label1.Text = "Имя порта:";

        label2.AutoSize = true;
        label2.Location = new Point(1, 121);
        label2.Name = "label2";
        label2.Size = new Size(98, 15);
        label2.TabIndex = 7;
        label2.Text = "Ширина бумаги:";

        cmbPaperWidth.FormattingEnabled = true;
        cmbPaperWidth.Items.AddRange(new object[] { "78мм", "75мм", "72мм", "68мм", "65мм", "58мм", "48мм" });
        cmbPaperWidth.Location = new Point(105, 119);
        cmbPaperWidth.Name = "cmbPaperWidth";
        cmbPaperWidth.Size = new Size(74, 23);
        cmbPaperWidth.TabIndex = 4;

        label3.AutoSize = true;
        label3.Location = new Point(30, 93);
        label3.Name = "label3";
        label3.Size = new Size(69, 15);
        label3.TabIndex = 9;
        label3.Text = "Кодировка:";

        cmbCharset.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbCharset.FormattingEnabled = true;
        cmbCharset.Items.AddRange(new object[] { "win-1251" });
        cmbCharset.Location = new Point(105, 90);
        cmbCharset.Name = "cmbCharset";
        cmbCharset.Size = new Size(190, 23);
        cmbCharset.TabIndex = 3;

        label4.AutoSize = true;
        label4.Location = new Point(2, 35);
        label4.Name = "label4";
        label4.Size = new Size(97, 15);
        label4.TabIndex = 11;
        label4.Text = "Скорость порта:";

        cmbBaudRate.FormattingEnabled = true;
        cmbBaudRate.Items.AddRange(new object[] { "2400", "4800", "9600", "19200", "38400", "57600", "115200", "230400", "460800", "921600 " });
        cmbBaudRate.Location = new Point(105, 32);
        cmbBaudRate.Name = "cmbBaudRate";
        cmbBaudRate.Size = new Size(190, 23);
        cmbBaudRate.TabIndex = 1;

        nmbPaperFeed.Increment = 5;
        nmbPaperFeed.Location = new Point(105, 149);
        nmbPaperFeed.Maximum = 50;
        nmbPaperFeed.Name = "nmbPaperFeed";
        nmbPaperFeed.Size = new Size(74, 23);
        nmbPaperFeed.TabIndex = 5;
        nmbPaperFeed.Value = 10;

        label5.AutoSize = true;
        label5.Location = new Point(13, 151);
        label5.Name = "label5";
        label5.Size = new Size(86, 15);
        label5.TabIndex = 15;
        label5.Text = "Промотка, лн:";

        cmbMode.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbMode.FormattingEnabled = true;
        cmbMode.Items.AddRange(new object[] { "Текстовый", "Графический" });
        cmbMode.Location = new Point(105, 61);
        cmbMode.Name = "cmbMode";
        cmbMode.Size = new Size(190, 23);
        cmbMode.TabIndex = 2;

        label6.AutoSize = true;
        label6.Location = new Point(51, 64);
        label6.Name = "label6";
        label6.Size = new Size(48, 15);
        label6.TabIndex = 11;
        label6.Text = "Режим:";

        label7.AutoSize = true;
        label7.Location = new Point(48, 181);
        label7.Name = "label7";
        label7.Size = new Size(51, 15);
        label7.TabIndex = 17;
        label7.Text = "Отрезка";

        cmbCutMode.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbCutMode.FormattingEnabled = true;
        cmbCutMode.Items.AddRange(new object[] { "Нет", "Частичная", "Полная" });
        cmbCutMode.Location = new Point(105, 178);
        cmbCutMode.Name = "cmbCutMode";
        cmbCutMode.Size = new Size(190, 23);
        cmbCutMode.TabIndex = 6;

        chkQrGraphicMode.AutoSize = true;
        chkQrGraphicMode.Location = new Point(108, 208);
        chkQrGraphicMode.Name = "chkQrGraphicMode";
        chkQrGraphicMode.Size = new Size(141, 19);
        chkQrGraphicMode.TabIndex = 7;
        chkQrGraphicMode.Text = "Печать QR графикой";
        chkQrGraphicMode.UseVisualStyleBackColor = true;

        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(chkQrGraphicMode);
        Controls.Add(label7);
        Controls.Add(cmbCutMode);
        Controls.Add(label5);
        Controls.Add(nmbPaperFeed);
        Controls.Add(label6);
        Controls.Add(label4);
        Controls.Add(cmbMode);
        Controls.Add(cmbBaudRate);
        Controls.Add(label3);
        Controls.Add(cmbCharset);
        Controls.Add(label2);
        Controls.Add(cmbPaperWidth);
        Controls.Add(label1);
        Controls.Add(cmbPortName);
        Name = "ShtrikhMPrinterControl";
        Size = new Size(310, 249);
        ((System.ComponentModel.ISupportInitialize)nmbPaperFeed).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}

using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Controls.PaymentSystems;

/// <summary>
/// The panel the card terminal types share: the address of the terminal service and whether
/// something is printed. Each type has its own class deriving from this one, and the panel takes
/// that class's name; the text box and check box are named after their keys.
/// </summary>
public class TerminalServiceControl : BasePaymentControl
{
    private readonly string urlKey;
    private readonly string printKey;
    private Label label1;
    private TextBox txtUrl;
    private CheckBox chkPrint;
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// The terminal siblings' keys: serviceUrl, and printReceipts for the terminal's own receipts.
    /// </summary>
    protected TerminalServiceControl() : this("serviceUrl", "printReceipts", "Печатать чеки терминала", 184)
    {
    }

    protected TerminalServiceControl(string urlKey, string printKey, string printText, int printWidth)
    {
        this.urlKey = urlKey;
        this.printKey = printKey;
        InitializeComponent(printText, printWidth);
    }

    public override Task SetConfig(JObject config)
    {
        // An empty config keeps the designer defaults.
        if (config.Count == 0) return Task.CompletedTask;
        txtUrl.Text = config.ContainsKey(urlKey) ? Helper.getString(config, urlKey) : string.Empty;
        chkPrint.Checked = config.ContainsKey(printKey) && Helper.getBool(config, printKey);
        return Task.CompletedTask;
    }

    public override JObject GetConfig()
    {
        var url = txtUrl.Text.Trim();
        if (!string.IsNullOrEmpty(url))
        {
            // Constructing a Uri throws on a malformed or relative address, so a bad address
            // aborts the save.
            new Uri(url); // just for check
        }

        return new JObject
        {
            [urlKey] = url,
            [printKey] = chkPrint.Checked,
        };
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent(string printText, int printWidth)
    {
        label1 = new Label();
        txtUrl = new TextBox();
        chkPrint = new CheckBox();
        SuspendLayout();
        // 
        // label1
        // 
        label1.AutoSize = true;
        label1.Location = new Point(74, 17);
        label1.Name = "label1";
        label1.Size = new Size(94, 15);
        label1.TabIndex = 100;
        label1.Text = "Адрес сервиса";
        // 
        // txtUrl
        // 
        txtUrl.Location = new Point(172, 14);
        txtUrl.Name = "txt" + char.ToUpper(urlKey[0]) + urlKey.Substring(1);
        txtUrl.Size = new Size(190, 23);
        txtUrl.TabIndex = 0;
        // 
        // chkPrint
        // 
        chkPrint.AutoSize = true;
        chkPrint.Location = new Point(172, 45);
        chkPrint.Name = "chk" + char.ToUpper(printKey[0]) + printKey.Substring(1);
        chkPrint.Size = new Size(printWidth, 19);
        chkPrint.TabIndex = 1;
        chkPrint.Text = printText;
        chkPrint.UseVisualStyleBackColor = true;
        // 
        // the panel, named after the class built
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(label1);
        Controls.Add(txtUrl);
        Controls.Add(chkPrint);
        Name = GetType().Name;
        Size = new Size(378, 88);
        ResumeLayout(false);
        PerformLayout();
    }
}

using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Controls.PaymentSystems;

/// <summary>
/// Settings of the token card terminal (types token and demir). The service has no class for
/// these types; the panel keeps what its terminal siblings keep: the address of the terminal
/// service and whether the terminal prints its own slips.
/// </summary>
public class TokenControl : BasePaymentControl
{
    private Label label1;
    private TextBox txtServiceUrl;
    private CheckBox chkPrintReceipts;
    private System.ComponentModel.IContainer components = null;

    public TokenControl()
    {
        InitializeComponent();
    }

    public override Task SetConfig(JObject config)
    {
        // An empty config keeps the designer defaults.
        if (config.Count == 0) return Task.CompletedTask;
        txtServiceUrl.Text = config.ContainsKey("serviceUrl") ? Helper.getString(config, "serviceUrl") : string.Empty;
        chkPrintReceipts.Checked = config.ContainsKey("printReceipts") && Helper.getBool(config, "printReceipts");
        return Task.CompletedTask;
    }

    public override JObject GetConfig()
    {
        var serviceUrl = txtServiceUrl.Text.Trim();
        if (!string.IsNullOrEmpty(serviceUrl))
        {
            // Constructing a Uri throws on a malformed or relative address, so a bad address
            // aborts the save.
            new Uri(serviceUrl); // just for check
        }

        return new JObject
        {
            ["serviceUrl"] = serviceUrl,
            ["printReceipts"] = chkPrintReceipts.Checked,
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

    private void InitializeComponent()
    {
        label1 = new Label();
        txtServiceUrl = new TextBox();
        chkPrintReceipts = new CheckBox();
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
        // txtServiceUrl
        // 
        txtServiceUrl.Location = new Point(172, 14);
        txtServiceUrl.Name = "txtServiceUrl";
        txtServiceUrl.Size = new Size(190, 23);
        txtServiceUrl.TabIndex = 0;
        // 
        // chkPrintReceipts
        // 
        chkPrintReceipts.AutoSize = true;
        chkPrintReceipts.Location = new Point(172, 45);
        chkPrintReceipts.Name = "chkPrintReceipts";
        chkPrintReceipts.Size = new Size(184, 19);
        chkPrintReceipts.TabIndex = 1;
        chkPrintReceipts.Text = "Печатать чеки терминала";
        chkPrintReceipts.UseVisualStyleBackColor = true;
        // 
        // TokenControl
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(label1);
        Controls.Add(txtServiceUrl);
        Controls.Add(chkPrintReceipts);
        Name = "TokenControl";
        Size = new Size(378, 88);
        ResumeLayout(false);
        PerformLayout();
    }
}

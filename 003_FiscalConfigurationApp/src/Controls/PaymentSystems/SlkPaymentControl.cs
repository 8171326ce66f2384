using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Controls.PaymentSystems;

/// <summary>
/// Settings of bank QR payments through SLK (type slk), as SlkPaymentService reads them: the
/// account id, the bank (also the default title) and the optional serviceUrl.
/// </summary>
public class SlkPaymentControl : BasePaymentControl
{
    private Label label1;
    private TextBox txtAccountId;
    private Label label2;
    private TextBox txtBank;
    private Label label3;
    private TextBox txtServiceUrl;
    private System.ComponentModel.IContainer components = null;

    public SlkPaymentControl()
    {
        InitializeComponent();
    }

    public override Task SetConfig(JObject config)
    {
        // An empty config keeps the designer defaults.
        if (config.Count == 0) return Task.CompletedTask;
        txtAccountId.Text = config.ContainsKey("accountId") ? Helper.getString(config, "accountId") : string.Empty;
        txtBank.Text = config.ContainsKey("bank") ? Helper.getString(config, "bank") : string.Empty;
        txtServiceUrl.Text = config.ContainsKey("serviceUrl") ? Helper.getString(config, "serviceUrl") : string.Empty;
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

        var result = new JObject
        {
            ["accountId"] = txtAccountId.Text.Trim(),
            ["bank"] = txtBank.Text.Trim(),
        };

        // Left out when empty, so the default address applies.
        if (!string.IsNullOrEmpty(serviceUrl))
        {
            result["serviceUrl"] = serviceUrl;
        }

        return result;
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
        txtAccountId = new TextBox();
        label2 = new Label();
        txtBank = new TextBox();
        label3 = new Label();
        txtServiceUrl = new TextBox();
        SuspendLayout();
        // 
        // label1
        // 
        label1.AutoSize = true;
        label1.Location = new Point(109, 17);
        label1.Name = "label1";
        label1.Size = new Size(59, 15);
        label1.TabIndex = 100;
        label1.Text = "ID счёта";
        // 
        // txtAccountId
        // 
        txtAccountId.Location = new Point(172, 14);
        txtAccountId.Name = "txtAccountId";
        txtAccountId.Size = new Size(190, 23);
        txtAccountId.TabIndex = 0;
        // 
        // label2
        // 
        label2.AutoSize = true;
        label2.Location = new Point(137, 46);
        label2.Name = "label2";
        label2.Size = new Size(31, 15);
        label2.TabIndex = 101;
        label2.Text = "Банк";
        // 
        // txtBank
        // 
        txtBank.Location = new Point(172, 43);
        txtBank.Name = "txtBank";
        txtBank.Size = new Size(190, 23);
        txtBank.TabIndex = 1;
        // 
        // label3
        // 
        label3.AutoSize = true;
        label3.Location = new Point(74, 75);
        label3.Name = "label3";
        label3.Size = new Size(94, 15);
        label3.TabIndex = 102;
        label3.Text = "Адрес сервиса";
        // 
        // txtServiceUrl
        // 
        txtServiceUrl.Location = new Point(172, 72);
        txtServiceUrl.Name = "txtServiceUrl";
        txtServiceUrl.Size = new Size(190, 23);
        txtServiceUrl.TabIndex = 2;
        // 
        // SlkPaymentControl
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(label1);
        Controls.Add(txtAccountId);
        Controls.Add(label2);
        Controls.Add(txtBank);
        Controls.Add(label3);
        Controls.Add(txtServiceUrl);
        Name = "SlkPaymentControl";
        Size = new Size(378, 117);
        ResumeLayout(false);
        PerformLayout();
    }
}

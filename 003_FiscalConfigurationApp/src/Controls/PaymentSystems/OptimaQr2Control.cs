using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Controls.PaymentSystems;

/// <summary>
/// Settings of Optima QR payments, second version (type optima_QR2), as OptimaApi reads them:
/// apiKey, then either the sale point (salePointCode, cashCode, legalPartyId) or accountId, and
/// the optional apiUrl.
/// </summary>
public class OptimaQr2Control : BasePaymentControl
{
    private Label label1;
    private TextBox txtApiKey;
    private Label label2;
    private TextBox txtAccountId;
    private Label label3;
    private TextBox txtSalePointCode;
    private Label label4;
    private TextBox txtCashCode;
    private Label label5;
    private TextBox txtLegalPartyId;
    private Label label6;
    private TextBox txtApiUrl;
    private System.ComponentModel.IContainer components = null;

    public OptimaQr2Control()
    {
        InitializeComponent();
    }

    public override Task SetConfig(JObject config)
    {
        // An empty config keeps the designer defaults.
        if (config.Count == 0) return Task.CompletedTask;
        txtApiKey.Text = config.ContainsKey("apiKey") ? Helper.getString(config, "apiKey") : string.Empty;
        txtAccountId.Text = config.ContainsKey("accountId") ? Helper.getString(config, "accountId") : string.Empty;
        txtSalePointCode.Text = config.ContainsKey("salePointCode") ? Helper.getString(config, "salePointCode") : string.Empty;
        txtCashCode.Text = config.ContainsKey("cashCode") ? Helper.getString(config, "cashCode") : string.Empty;
        txtLegalPartyId.Text = config.ContainsKey("legalPartyId") ? Helper.getString(config, "legalPartyId") : string.Empty;
        txtApiUrl.Text = config.ContainsKey("apiUrl") ? Helper.getString(config, "apiUrl") : string.Empty;
        return Task.CompletedTask;
    }

    public override JObject GetConfig()
    {
        var apiUrl = txtApiUrl.Text.Trim();
        if (!string.IsNullOrEmpty(apiUrl))
        {
            // Constructing a Uri throws on a malformed or relative address, so a bad address
            // aborts the save.
            new Uri(apiUrl); // just for check
        }

        var result = new JObject
        {
            ["apiKey"] = txtApiKey.Text.Trim(),
        };

        // The service reads the sale point when salePointCode is present, and accountId otherwise,
        // so only one of the two sets is saved.
        var salePointCode = txtSalePointCode.Text.Trim();
        if (!string.IsNullOrEmpty(salePointCode))
        {
            if (!long.TryParse(salePointCode, out long salePointCodeValue))
                throw new Exception("Код точки продаж должен быть числом");
            if (!long.TryParse(txtCashCode.Text.Trim(), out long cashCodeValue))
                throw new Exception("Код кассы должен быть числом");
            if (!long.TryParse(txtLegalPartyId.Text.Trim(), out long legalPartyIdValue))
                throw new Exception("ID юр. лица должен быть числом");
            result["salePointCode"] = salePointCodeValue;
            result["cashCode"] = cashCodeValue;
            result["legalPartyId"] = legalPartyIdValue;
        }
        else
        {
            result["accountId"] = txtAccountId.Text.Trim();
        }

        if (!string.IsNullOrEmpty(apiUrl))
        {
            result["apiUrl"] = apiUrl;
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
        txtApiKey = new TextBox();
        label2 = new Label();
        txtAccountId = new TextBox();
        label3 = new Label();
        txtSalePointCode = new TextBox();
        label4 = new Label();
        txtCashCode = new TextBox();
        label5 = new Label();
        txtLegalPartyId = new TextBox();
        label6 = new Label();
        txtApiUrl = new TextBox();
        SuspendLayout();
        // 
        // label1
        // 
        label1.AutoSize = true;
        label1.Location = new Point(109, 17);
        label1.Name = "label1";
        label1.Size = new Size(59, 15);
        label1.TabIndex = 100;
        label1.Text = "API-ключ";
        // 
        // txtApiKey
        // 
        txtApiKey.Location = new Point(172, 14);
        txtApiKey.Name = "txtApiKey";
        txtApiKey.Size = new Size(190, 23);
        txtApiKey.TabIndex = 0;
        // 
        // label2
        // 
        label2.AutoSize = true;
        label2.Location = new Point(109, 46);
        label2.Name = "label2";
        label2.Size = new Size(59, 15);
        label2.TabIndex = 101;
        label2.Text = "ID счёта";
        // 
        // txtAccountId
        // 
        txtAccountId.Location = new Point(172, 43);
        txtAccountId.Name = "txtAccountId";
        txtAccountId.Size = new Size(190, 23);
        txtAccountId.TabIndex = 1;
        // 
        // label3
        // 
        label3.AutoSize = true;
        label3.Location = new Point(53, 75);
        label3.Name = "label3";
        label3.Size = new Size(115, 15);
        label3.TabIndex = 102;
        label3.Text = "Код точки продаж";
        // 
        // txtSalePointCode
        // 
        txtSalePointCode.Location = new Point(172, 72);
        txtSalePointCode.Name = "txtSalePointCode";
        txtSalePointCode.Size = new Size(190, 23);
        txtSalePointCode.TabIndex = 2;
        // 
        // label4
        // 
        label4.AutoSize = true;
        label4.Location = new Point(102, 104);
        label4.Name = "label4";
        label4.Size = new Size(66, 15);
        label4.TabIndex = 103;
        label4.Text = "Код кассы";
        // 
        // txtCashCode
        // 
        txtCashCode.Location = new Point(172, 101);
        txtCashCode.Name = "txtCashCode";
        txtCashCode.Size = new Size(190, 23);
        txtCashCode.TabIndex = 3;
        // 
        // label5
        // 
        label5.AutoSize = true;
        label5.Location = new Point(88, 133);
        label5.Name = "label5";
        label5.Size = new Size(80, 15);
        label5.TabIndex = 104;
        label5.Text = "ID юр. лица";
        // 
        // txtLegalPartyId
        // 
        txtLegalPartyId.Location = new Point(172, 130);
        txtLegalPartyId.Name = "txtLegalPartyId";
        txtLegalPartyId.Size = new Size(190, 23);
        txtLegalPartyId.TabIndex = 4;
        // 
        // label6
        // 
        label6.AutoSize = true;
        label6.Location = new Point(102, 162);
        label6.Name = "label6";
        label6.Size = new Size(66, 15);
        label6.TabIndex = 105;
        label6.Text = "Адрес API";
        // 
        // txtApiUrl
        // 
        txtApiUrl.Location = new Point(172, 159);
        txtApiUrl.Name = "txtApiUrl";
        txtApiUrl.Size = new Size(190, 23);
        txtApiUrl.TabIndex = 5;
        // 
        // OptimaQr2Control
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(label1);
        Controls.Add(txtApiKey);
        Controls.Add(label2);
        Controls.Add(txtAccountId);
        Controls.Add(label3);
        Controls.Add(txtSalePointCode);
        Controls.Add(label4);
        Controls.Add(txtCashCode);
        Controls.Add(label5);
        Controls.Add(txtLegalPartyId);
        Controls.Add(label6);
        Controls.Add(txtApiUrl);
        Name = "OptimaQr2Control";
        Size = new Size(378, 204);
        ResumeLayout(false);
        PerformLayout();
    }
}

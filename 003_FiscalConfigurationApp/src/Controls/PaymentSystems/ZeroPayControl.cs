using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Controls.PaymentSystems;

/// <summary>
/// Settings of ZeroPay QR payments (type zeroPay), as ZeroPayService reads them: the account
/// credentials, the partner, terminal and catalog ids, and the optional serviceUrl.
/// </summary>
public class ZeroPayControl : BasePaymentControl
{
    private Label label1;
    private TextBox txtUsername;
    private Label label2;
    private TextBox txtPassword;
    private Label label3;
    private TextBox txtPartnerId;
    private Label label4;
    private TextBox txtPartnerTermId;
    private Label label5;
    private TextBox txtCatalogPartnerId;
    private Label label6;
    private TextBox txtServiceUrl;
    private System.ComponentModel.IContainer components = null;

    public ZeroPayControl()
    {
        InitializeComponent();
    }

    public override Task SetConfig(JObject config)
    {
        // An empty config keeps the designer defaults.
        if (config.Count == 0) return Task.CompletedTask;
        txtUsername.Text = config.ContainsKey("username") ? Helper.getString(config, "username") : string.Empty;
        txtPassword.Text = config.ContainsKey("password") ? Helper.getString(config, "password") : string.Empty;
        txtPartnerId.Text = config.ContainsKey("partnerId") ? Helper.getString(config, "partnerId") : string.Empty;
        txtPartnerTermId.Text = config.ContainsKey("partnerTermId") ? Helper.getString(config, "partnerTermId") : string.Empty;
        txtCatalogPartnerId.Text = config.ContainsKey("catalogPartnerId") ? Helper.getString(config, "catalogPartnerId") : string.Empty;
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
            ["username"] = txtUsername.Text.Trim(),
            ["password"] = txtPassword.Text.Trim(),
            ["partnerId"] = txtPartnerId.Text.Trim(),
            ["partnerTermId"] = txtPartnerTermId.Text.Trim(),
            ["catalogPartnerId"] = txtCatalogPartnerId.Text.Trim(),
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
        txtUsername = new TextBox();
        label2 = new Label();
        txtPassword = new TextBox();
        label3 = new Label();
        txtPartnerId = new TextBox();
        label4 = new Label();
        txtPartnerTermId = new TextBox();
        label5 = new Label();
        txtCatalogPartnerId = new TextBox();
        label6 = new Label();
        txtServiceUrl = new TextBox();
        SuspendLayout();
        // 
        // label1
        // 
        label1.AutoSize = true;
        label1.Location = new Point(130, 17);
        label1.Name = "label1";
        label1.Size = new Size(38, 15);
        label1.TabIndex = 100;
        label1.Text = "Логин";
        // 
        // txtUsername
        // 
        txtUsername.Location = new Point(172, 14);
        txtUsername.Name = "txtUsername";
        txtUsername.Size = new Size(190, 23);
        txtUsername.TabIndex = 0;
        // 
        // label2
        // 
        label2.AutoSize = true;
        label2.Location = new Point(123, 46);
        label2.Name = "label2";
        label2.Size = new Size(45, 15);
        label2.TabIndex = 101;
        label2.Text = "Пароль";
        // 
        // txtPassword
        // 
        txtPassword.Location = new Point(172, 43);
        txtPassword.Name = "txtPassword";
        txtPassword.PasswordChar = '*';
        txtPassword.Size = new Size(190, 23);
        txtPassword.TabIndex = 1;
        // 
        // label3
        // 
        label3.AutoSize = true;
        label3.Location = new Point(88, 75);
        label3.Name = "label3";
        label3.Size = new Size(80, 15);
        label3.TabIndex = 102;
        label3.Text = "ID партнёра";
        // 
        // txtPartnerId
        // 
        txtPartnerId.Location = new Point(172, 72);
        txtPartnerId.Name = "txtPartnerId";
        txtPartnerId.Size = new Size(190, 23);
        txtPartnerId.TabIndex = 2;
        // 
        // label4
        // 
        label4.AutoSize = true;
        label4.Location = new Point(18, 104);
        label4.Name = "label4";
        label4.Size = new Size(150, 15);
        label4.TabIndex = 103;
        label4.Text = "ID терминала партнёра";
        // 
        // txtPartnerTermId
        // 
        txtPartnerTermId.Location = new Point(172, 101);
        txtPartnerTermId.Name = "txtPartnerTermId";
        txtPartnerTermId.Size = new Size(190, 23);
        txtPartnerTermId.TabIndex = 3;
        // 
        // label5
        // 
        label5.AutoSize = true;
        label5.Location = new Point(11, 133);
        label5.Name = "label5";
        label5.Size = new Size(157, 15);
        label5.TabIndex = 104;
        label5.Text = "ID партнёра в каталоге";
        // 
        // txtCatalogPartnerId
        // 
        txtCatalogPartnerId.Location = new Point(172, 130);
        txtCatalogPartnerId.Name = "txtCatalogPartnerId";
        txtCatalogPartnerId.Size = new Size(190, 23);
        txtCatalogPartnerId.TabIndex = 4;
        // 
        // label6
        // 
        label6.AutoSize = true;
        label6.Location = new Point(74, 162);
        label6.Name = "label6";
        label6.Size = new Size(94, 15);
        label6.TabIndex = 105;
        label6.Text = "Адрес сервиса";
        // 
        // txtServiceUrl
        // 
        txtServiceUrl.Location = new Point(172, 159);
        txtServiceUrl.Name = "txtServiceUrl";
        txtServiceUrl.Size = new Size(190, 23);
        txtServiceUrl.TabIndex = 5;
        // 
        // ZeroPayControl
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(label1);
        Controls.Add(txtUsername);
        Controls.Add(label2);
        Controls.Add(txtPassword);
        Controls.Add(label3);
        Controls.Add(txtPartnerId);
        Controls.Add(label4);
        Controls.Add(txtPartnerTermId);
        Controls.Add(label5);
        Controls.Add(txtCatalogPartnerId);
        Controls.Add(label6);
        Controls.Add(txtServiceUrl);
        Name = "ZeroPayControl";
        Size = new Size(378, 204);
        ResumeLayout(false);
        PerformLayout();
    }
}

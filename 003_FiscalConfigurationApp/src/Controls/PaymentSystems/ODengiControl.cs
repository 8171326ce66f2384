using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Controls.PaymentSystems;

/// <summary>
/// Settings of O!Dengi payments (type oDengi), as ODengiApi reads them: login, password and
/// the optional serviceUrl.
/// </summary>
public class ODengiControl : BasePaymentControl
{
    private Label label1;
    private TextBox txtLogin;
    private Label label2;
    private TextBox txtPassword;
    private Label label3;
    private TextBox txtServiceUrl;
    private System.ComponentModel.IContainer components = null;

    public ODengiControl()
    {
        InitializeComponent();
    }

    public override Task SetConfig(JObject config)
    {
        // An empty config keeps the designer defaults.
        if (config.Count == 0) return Task.CompletedTask;
        txtLogin.Text = config.ContainsKey("login") ? Helper.getString(config, "login") : string.Empty;
        txtPassword.Text = config.ContainsKey("password") ? Helper.getString(config, "password") : string.Empty;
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
            ["login"] = txtLogin.Text.Trim(),
            ["password"] = txtPassword.Text.Trim(),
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
        txtLogin = new TextBox();
        label2 = new Label();
        txtPassword = new TextBox();
        label3 = new Label();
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
        // txtLogin
        // 
        txtLogin.Location = new Point(172, 14);
        txtLogin.Name = "txtLogin";
        txtLogin.Size = new Size(190, 23);
        txtLogin.TabIndex = 0;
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
        // ODengiControl
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(label1);
        Controls.Add(txtLogin);
        Controls.Add(label2);
        Controls.Add(txtPassword);
        Controls.Add(label3);
        Controls.Add(txtServiceUrl);
        Name = "ODengiControl";
        Size = new Size(378, 117);
        ResumeLayout(false);
        PerformLayout();
    }
}

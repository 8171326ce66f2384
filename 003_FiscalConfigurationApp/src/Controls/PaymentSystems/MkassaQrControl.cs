/*
 * Edits the MKassa QR config: login, password and API key as text, branch and cashier IDs as
 * numbers, and an optional API address. SetConfig fills six text boxes from a non-empty config,
 * and GetConfig builds a new object, throwing on an address that is not an absolute URI or on an
 * ID that does not parse as a long.
 */
using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Controls.PaymentSystems;

/// <summary>
/// Settings of MKassa QR payments (type mkassa_QR), as MkassaApi reads them: login,
/// password, apiKey, branchId (the older key "branch" is read too), the optional cashier and
/// apiUrl.
/// </summary>
public class MkassaQrControl : BasePaymentControl
{
    private Label label1;
    private TextBox txtLogin;
    private Label label2;
    private TextBox txtPassword;
    private Label label3;
    private TextBox txtApiKey;
    private Label label4;
    private TextBox txtBranchId;
    private Label label5;
    private TextBox txtCashier;
    private Label label6;
    private TextBox txtApiUrl;
    private System.ComponentModel.IContainer components = null;

    public MkassaQrControl()
    {
        InitializeComponent();
    }

    public override Task SetConfig(JObject config)
    {
        // An empty config keeps the designer defaults.
        if (config.Count == 0) return Task.CompletedTask;
        // In a non-empty config each missing key clears its box.
        txtLogin.Text = config.ContainsKey("login") ? Helper.getString(config, "login") : string.Empty;
        txtPassword.Text = config.ContainsKey("password") ? Helper.getString(config, "password") : string.Empty;
        txtApiKey.Text = config.ContainsKey("apiKey") ? Helper.getString(config, "apiKey") : string.Empty;
        // "branchId" wins over the older "branch", as in the service.
        txtBranchId.Text = config.ContainsKey("branchId") ? Helper.getString(config, "branchId")
            : config.ContainsKey("branch") ? Helper.getString(config, "branch") : string.Empty;
        txtCashier.Text = config.ContainsKey("cashier") ? Helper.getString(config, "cashier") : string.Empty;
        txtApiUrl.Text = config.ContainsKey("apiUrl") ? Helper.getString(config, "apiUrl") : string.Empty;
        return Task.CompletedTask;
    }

    public override JObject GetConfig()
    {
        var apiUrl = txtApiUrl.Text.Trim();
        if (!string.IsNullOrEmpty(apiUrl))
        {
            // The address is checked before anything else, though it is added to the result last.
            new Uri(apiUrl); // just for check
        }

        // Login, password and API key are always written, even when empty; the password is trimmed
        // too, so leading or trailing spaces in it are lost.
        var result = new JObject
        {
            ["login"] = txtLogin.Text.Trim(),
            ["password"] = txtPassword.Text.Trim(),
            ["apiKey"] = txtApiKey.Text.Trim(),
        };

        var branchId = txtBranchId.Text.Trim();
        if (!string.IsNullOrEmpty(branchId))
        {
            if (!long.TryParse(branchId, out long branchIdValue))
                throw new Exception("ID филиала должен быть числом");
            // Only branchId is ever written, so a config read through the older "branch" key is
            // saved back under "branchId", and "branch" is not written.
            result["branchId"] = branchIdValue;
        }

        var cashier = txtCashier.Text.Trim();
        if (!string.IsNullOrEmpty(cashier))
        {
            if (!long.TryParse(cashier, out long cashierValue))
                throw new Exception("ID кассира должен быть числом");
            // IDs are saved as numbers: " 42 " becomes 42, and an empty box leaves the key out.
            result["cashier"] = cashierValue;
        }

        // Left out when empty, so the service keeps its built-in address.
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
        txtLogin = new TextBox();
        label2 = new Label();
        txtPassword = new TextBox();
        label3 = new Label();
        txtApiKey = new TextBox();
        label4 = new Label();
        txtBranchId = new TextBox();
        label5 = new Label();
        txtCashier = new TextBox();
        label6 = new Label();
        txtApiUrl = new TextBox();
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
        label3.Location = new Point(109, 75);
        label3.Name = "label3";
        label3.Size = new Size(59, 15);
        label3.TabIndex = 102;
        label3.Text = "API-ключ";
        // 
        // txtApiKey
        // 
        txtApiKey.Location = new Point(172, 72);
        txtApiKey.Name = "txtApiKey";
        txtApiKey.Size = new Size(190, 23);
        txtApiKey.TabIndex = 2;
        // 
        // label4
        // 
        label4.AutoSize = true;
        label4.Location = new Point(95, 104);
        label4.Name = "label4";
        label4.Size = new Size(73, 15);
        label4.TabIndex = 103;
        label4.Text = "ID филиала";
        // 
        // txtBranchId
        // 
        txtBranchId.Location = new Point(172, 101);
        txtBranchId.Name = "txtBranchId";
        txtBranchId.Size = new Size(190, 23);
        txtBranchId.TabIndex = 3;
        // 
        // label5
        // 
        label5.AutoSize = true;
        label5.Location = new Point(95, 133);
        label5.Name = "label5";
        label5.Size = new Size(73, 15);
        label5.TabIndex = 104;
        label5.Text = "ID кассира";
        // 
        // txtCashier
        // 
        txtCashier.Location = new Point(172, 130);
        txtCashier.Name = "txtCashier";
        txtCashier.Size = new Size(190, 23);
        txtCashier.TabIndex = 4;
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
        // MkassaQrControl
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(label1);
        Controls.Add(txtLogin);
        Controls.Add(label2);
        Controls.Add(txtPassword);
        Controls.Add(label3);
        Controls.Add(txtApiKey);
        Controls.Add(label4);
        Controls.Add(txtBranchId);
        Controls.Add(label5);
        Controls.Add(txtCashier);
        Controls.Add(label6);
        Controls.Add(txtApiUrl);
        Name = "MkassaQrControl";
        Size = new Size(378, 204);
        ResumeLayout(false);
        PerformLayout();
    }
}

using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Controls.PaymentSystems;

/// <summary>
/// The panel the QR payment types share: apiKey, accountId and the optional apiUrl. Each type has
/// its own class deriving from this one, and the panel takes that class's name.
/// </summary>
public class ApiAccountControl : BasePaymentControl
{
    private Label label1;
    private TextBox txtApiKey;
    private Label label2;
    protected TextBox txtAccountId;
    private Label label3;
    private TextBox txtApiUrl;
    private System.ComponentModel.IContainer components = null;

    protected ApiAccountControl() : this(0)
    {
    }

    /// <summary>
    /// Leaves extraRows rows between the account and the address rows, which the subclass's
    /// AddRows fills with TabIndex 2 on.
    /// </summary>
    protected ApiAccountControl(int extraRows)
    {
        InitializeComponent(extraRows);
    }

    /// <summary>
    /// Called while the panel is built, before the subclass's constructor body, so the added rows
    /// are scaled with the rest of the panel.
    /// </summary>
    protected virtual void AddRows()
    {
    }

    public override Task SetConfig(JObject config)
    {
        // An empty config keeps the designer defaults.
        if (config.Count == 0) return Task.CompletedTask;
        txtApiKey.Text = config.ContainsKey("apiKey") ? Helper.getString(config, "apiKey") : string.Empty;
        ReadAccount(config);
        txtApiUrl.Text = config.ContainsKey("apiUrl") ? Helper.getString(config, "apiUrl") : string.Empty;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads the keys that name the account.
    /// </summary>
    protected virtual void ReadAccount(JObject config)
    {
        txtAccountId.Text = config.ContainsKey("accountId") ? Helper.getString(config, "accountId") : string.Empty;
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
        WriteAccount(result);

        // Left out when empty, so the default address applies.
        if (!string.IsNullOrEmpty(apiUrl))
        {
            result["apiUrl"] = apiUrl;
        }

        return result;
    }

    /// <summary>
    /// Writes the keys that name the account, between apiKey and apiUrl.
    /// </summary>
    protected virtual void WriteAccount(JObject result)
    {
        result["accountId"] = txtAccountId.Text.Trim();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent(int extraRows)
    {
        label1 = new Label();
        txtApiKey = new TextBox();
        label2 = new Label();
        txtAccountId = new TextBox();
        label3 = new Label();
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
        label3.Location = new Point(102, 75 + 29 * extraRows);
        // Numbered after the labels of the rows in between.
        label3.Name = "label" + (3 + extraRows);
        label3.Size = new Size(66, 15);
        label3.TabIndex = 102 + extraRows;
        label3.Text = "Адрес API";
        // 
        // txtApiUrl
        // 
        txtApiUrl.Location = new Point(172, 72 + 29 * extraRows);
        txtApiUrl.Name = "txtApiUrl";
        txtApiUrl.Size = new Size(190, 23);
        txtApiUrl.TabIndex = 2 + extraRows;
        // 
        // the panel, named after the class built
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(label1);
        Controls.Add(txtApiKey);
        Controls.Add(label2);
        Controls.Add(txtAccountId);
        AddRows();
        Controls.Add(label3);
        Controls.Add(txtApiUrl);
        Name = GetType().Name;
        Size = new Size(378, 117 + 29 * extraRows);
        ResumeLayout(false);
        PerformLayout();
    }
}

/*
 * Edits the MKassa terminal service config through four text boxes and a checkbox. SetConfig fills
 * the controls from a non-empty config, and GetConfig builds a new object with url and usePayouts
 * always and branch, branchNumber and cashboxNumber only when typed. GetConfig throws on an
 * address that is not an absolute URI or on a number box that does not parse as a long, and then
 * returns nothing.
 */
using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Controls.PaymentSystems;

/// <summary>
/// Settings of the MKassa card terminal service (type mkassa), as MkassaService reads them:
/// url, usePayouts and the optional branch, branchNumber and cashboxNumber.
/// </summary>
public class MkassaControl : BasePaymentControl
{
    private Label label1;
    private TextBox txtUrl;
    private Label label2;
    private TextBox txtBranch;
    private Label label3;
    private TextBox txtBranchNumber;
    private Label label4;
    private TextBox txtCashboxNumber;
    private CheckBox chkUsePayouts;
    private System.ComponentModel.IContainer components = null;

    public MkassaControl()
    {
        InitializeComponent();
    }

    public override Task SetConfig(JObject config)
    {
        // An empty config keeps the designer defaults.
        if (config.Count == 0) return Task.CompletedTask;
        txtUrl.Text = config.ContainsKey("url") ? Helper.getString(config, "url") : string.Empty;
        txtBranch.Text = config.ContainsKey("branch") ? Helper.getString(config, "branch") : string.Empty;
        txtBranchNumber.Text = config.ContainsKey("branchNumber") ? Helper.getString(config, "branchNumber") : string.Empty;
        txtCashboxNumber.Text = config.ContainsKey("cashboxNumber") ? Helper.getString(config, "cashboxNumber") : string.Empty;
        // A non-empty config without a key clears the matching box or unchecks the payouts box,
        // rather than keeping what was shown.
        chkUsePayouts.Checked = config.ContainsKey("usePayouts") && Helper.getBool(config, "usePayouts");
        return Task.CompletedTask;
    }

    public override JObject GetConfig()
    {
        var url = txtUrl.Text.Trim();
        if (!string.IsNullOrEmpty(url))
        {
            // The Uri constructor throws for a malformed or relative address; an empty address
            // skips the check and is saved as "".
            new Uri(url); // just for check
        }

        var result = new JObject
        {
            ["url"] = url,
            ["usePayouts"] = chkUsePayouts.Checked,
        };

        // The optional keys are left out when empty; the service then leaves them out of its
        // requests.
        var branch = txtBranch.Text.Trim();
        if (!string.IsNullOrEmpty(branch))
        {
            result["branch"] = branch;
        }

        var branchNumber = txtBranchNumber.Text.Trim();
        if (!string.IsNullOrEmpty(branchNumber))
        {
            // Stored as text, as the service reads it, but checked to be a number.
            if (!long.TryParse(branchNumber, out _))
                throw new Exception("Номер филиала должен быть числом");
            result["branchNumber"] = branchNumber;
        }

        var cashboxNumber = txtCashboxNumber.Text.Trim();
        if (!string.IsNullOrEmpty(cashboxNumber))
        {
            if (!long.TryParse(cashboxNumber, out long cashboxNumberValue))
                throw new Exception("Номер кассы должен быть числом");
            // Unlike branchNumber, the parsed number is saved, so "007" is stored as 7 here but as
            // "007" for branchNumber.
            result["cashboxNumber"] = cashboxNumberValue;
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
        txtUrl = new TextBox();
        label2 = new Label();
        txtBranch = new TextBox();
        label3 = new Label();
        txtBranchNumber = new TextBox();
        label4 = new Label();
        txtCashboxNumber = new TextBox();
        chkUsePayouts = new CheckBox();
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
        txtUrl.Name = "txtUrl";
        txtUrl.Size = new Size(190, 23);
        txtUrl.TabIndex = 0;
        // 
        // label2
        // 
        label2.AutoSize = true;
        label2.Location = new Point(123, 46);
        label2.Name = "label2";
        label2.Size = new Size(45, 15);
        label2.TabIndex = 101;
        label2.Text = "Филиал";
        // 
        // txtBranch
        // 
        txtBranch.Location = new Point(172, 43);
        txtBranch.Name = "txtBranch";
        txtBranch.Size = new Size(190, 23);
        txtBranch.TabIndex = 1;
        // 
        // label3
        // 
        label3.AutoSize = true;
        label3.Location = new Point(74, 75);
        label3.Name = "label3";
        label3.Size = new Size(94, 15);
        label3.TabIndex = 102;
        label3.Text = "Номер филиала";
        // 
        // txtBranchNumber
        // 
        txtBranchNumber.Location = new Point(172, 72);
        txtBranchNumber.Name = "txtBranchNumber";
        txtBranchNumber.Size = new Size(190, 23);
        txtBranchNumber.TabIndex = 2;
        // 
        // label4
        // 
        label4.AutoSize = true;
        label4.Location = new Point(88, 104);
        label4.Name = "label4";
        label4.Size = new Size(80, 15);
        label4.TabIndex = 103;
        label4.Text = "Номер кассы";
        // 
        // txtCashboxNumber
        // 
        txtCashboxNumber.Location = new Point(172, 101);
        txtCashboxNumber.Name = "txtCashboxNumber";
        txtCashboxNumber.Size = new Size(190, 23);
        txtCashboxNumber.TabIndex = 3;
        // 
        // chkUsePayouts
        // 
        chkUsePayouts.AutoSize = true;
        chkUsePayouts.Location = new Point(172, 132);
        chkUsePayouts.Name = "chkUsePayouts";
        chkUsePayouts.Size = new Size(163, 19);
        chkUsePayouts.TabIndex = 4;
        chkUsePayouts.Text = "Использовать выплаты";
        chkUsePayouts.UseVisualStyleBackColor = true;
        // 
        // MkassaControl
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(label1);
        Controls.Add(txtUrl);
        Controls.Add(label2);
        Controls.Add(txtBranch);
        Controls.Add(label3);
        Controls.Add(txtBranchNumber);
        Controls.Add(label4);
        Controls.Add(txtCashboxNumber);
        Controls.Add(chkUsePayouts);
        Name = "MkassaControl";
        Size = new Size(378, 175);
        ResumeLayout(false);
        PerformLayout();
    }
}

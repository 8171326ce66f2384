/*
 * Edits a payment settings object holding a usePayouts flag and an optional customConfigFolder
 * path. SetConfig copies both into a check box and a text box. GetConfig writes usePayouts every
 * time, but writes the folder only when its trimmed text is non-empty.
 */
using Commons.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Controls.PaymentSystems;

public class CPosControl : BasePaymentControl
{
    private CheckBox chkUsePayouts;
    private TextBox txtCustomConfigFolder;
    private Label label1;
    private System.ComponentModel.IContainer components = null;

    public CPosControl()
    {
        InitializeComponent();
    }

    public override async Task SetConfig(JObject config)
    {
        // An empty object returns before either control changes.
        if (config.Count == 0) return;
        // usePayouts
        chkUsePayouts.Checked = Helper.getBool(config, "usePayouts");
        // customConfigFolder
        txtCustomConfigFolder.Text = config.ContainsKey("customConfigFolder") ? config["customConfigFolder"].ToString() : string.Empty;
    }

    public override JObject GetConfig()
    {
        var val = txtCustomConfigFolder.Text.Trim();

        var result = new JObject { ["usePayouts"] = chkUsePayouts.Checked };
        // A blank or whitespace-only folder omits the key, so reading the result back gives an
        // empty text box.
        if (!string.IsNullOrEmpty(val))
        {
            result["customConfigFolder"] = val;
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
        chkUsePayouts = new CheckBox();
        txtCustomConfigFolder = new TextBox();
        label1 = new Label();
        SuspendLayout();
        // 
        // chkUsePayouts
        // 
        chkUsePayouts.AutoSize = true;
        chkUsePayouts.Location = new Point(25, 10);
        chkUsePayouts.Name = "chkUsePayouts";
        chkUsePayouts.Size = new Size(155, 19);
        chkUsePayouts.TabIndex = 0;
        chkUsePayouts.Text = "Использовать выплаты";
        chkUsePayouts.UseVisualStyleBackColor = true;
        // 
        // txtCustomConfigFolder
        // 
        txtCustomConfigFolder.Location = new Point(25, 50);
        txtCustomConfigFolder.Name = "txtCustomConfigFolder";
        txtCustomConfigFolder.Size = new Size(203, 23);
        txtCustomConfigFolder.TabIndex = 1;
        // 
        // label1
        // 
        label1.AutoSize = true;
        label1.Location = new Point(12, 32);
        label1.Name = "label1";
        label1.Size = new Size(179, 15);
        label1.TabIndex = 39;
        label1.Text = "Кастомная папка с конфигами:";
        // 
        // CPosControl
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(txtCustomConfigFolder);
        Controls.Add(label1);
        Controls.Add(chkUsePayouts);
        Name = "CPosControl";
        Size = new Size(383, 328);
        ResumeLayout(false);
        PerformLayout();
    }
}

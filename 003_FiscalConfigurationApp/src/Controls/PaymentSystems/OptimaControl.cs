/*
 * Edits the Optima terminal service config: an address and two amount-format flags. SetConfig
 * fills the box and checkboxes from a non-empty config, unchecking a flag whose key is missing,
 * and GetConfig writes all three keys every time.
 */
using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Controls.PaymentSystems;

/// <summary>
/// Settings of the Optima card terminal service (type optima), as OptimaService reads them:
/// url and the two amount-format flags.
/// </summary>
public class OptimaControl : BasePaymentControl
{
    private Label label1;
    private TextBox txtUrl;
    private CheckBox chkUseDecimals;
    /// <summary>
    /// The two boxes are not linked in the panel, so useDecimalPoint can be saved checked while
    /// useDecimals is not.
    /// </summary>
    private CheckBox chkUseDecimalPoint;
    private System.ComponentModel.IContainer components = null;

    public OptimaControl()
    {
        InitializeComponent();
    }

    public override Task SetConfig(JObject config)
    {
        // An empty config keeps the designer defaults.
        if (config.Count == 0) return Task.CompletedTask;
        txtUrl.Text = config.ContainsKey("url") ? Helper.getString(config, "url") : string.Empty;
        chkUseDecimals.Checked = config.ContainsKey("useDecimals") && Helper.getBool(config, "useDecimals");
        chkUseDecimalPoint.Checked = config.ContainsKey("useDecimalPoint") && Helper.getBool(config, "useDecimalPoint");
        return Task.CompletedTask;
    }

    public override JObject GetConfig()
    {
        var url = txtUrl.Text.Trim();
        if (!string.IsNullOrEmpty(url))
        {
            // The Uri constructor throws for a malformed or relative address, so GetConfig then
            // returns nothing; an empty address is saved as "".
            new Uri(url); // just for check
        }

        // useDecimalPoint matters only together with useDecimals.
        return new JObject
        {
            ["url"] = url,
            ["useDecimals"] = chkUseDecimals.Checked,
            ["useDecimalPoint"] = chkUseDecimalPoint.Checked,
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
        txtUrl = new TextBox();
        chkUseDecimals = new CheckBox();
        chkUseDecimalPoint = new CheckBox();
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
        // chkUseDecimals
        // 
        chkUseDecimals.AutoSize = true;
        chkUseDecimals.Location = new Point(172, 45);
        chkUseDecimals.Name = "chkUseDecimals";
        chkUseDecimals.Size = new Size(135, 19);
        chkUseDecimals.TabIndex = 1;
        chkUseDecimals.Text = "Сумма с тыйынами";
        chkUseDecimals.UseVisualStyleBackColor = true;
        // 
        // chkUseDecimalPoint
        // 
        chkUseDecimalPoint.AutoSize = true;
        chkUseDecimalPoint.Location = new Point(172, 74);
        chkUseDecimalPoint.Name = "chkUseDecimalPoint";
        chkUseDecimalPoint.Size = new Size(219, 19);
        chkUseDecimalPoint.TabIndex = 2;
        chkUseDecimalPoint.Text = "Сумма через десятичную точку";
        chkUseDecimalPoint.UseVisualStyleBackColor = true;
        // 
        // OptimaControl
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(label1);
        Controls.Add(txtUrl);
        Controls.Add(chkUseDecimals);
        Controls.Add(chkUseDecimalPoint);
        Name = "OptimaControl";
        Size = new Size(378, 117);
        ResumeLayout(false);
        PerformLayout();
    }
}

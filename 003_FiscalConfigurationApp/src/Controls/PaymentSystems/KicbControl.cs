using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Controls.PaymentSystems;

/// <summary>
/// Settings of KICB payments on an Android device (type kicb). The Android core talks to the
/// bank application on the device, so only the slip printing switch is kept; printSlips is the
/// key the Windows service reads for the same choice.
/// </summary>
public class KicbControl : BasePaymentControl
{
    private CheckBox chkPrintSlips;
    private System.ComponentModel.IContainer components = null;

    public KicbControl()
    {
        InitializeComponent();
    }

    public override Task SetConfig(JObject config)
    {
        // An empty config keeps the designer defaults.
        if (config.Count == 0) return Task.CompletedTask;
        chkPrintSlips.Checked = config.ContainsKey("printSlips") && Helper.getBool(config, "printSlips");
        return Task.CompletedTask;
    }

    public override JObject GetConfig()
    {
        return new JObject
        {
            ["printSlips"] = chkPrintSlips.Checked,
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
        chkPrintSlips = new CheckBox();
        SuspendLayout();
        // 
        // chkPrintSlips
        // 
        chkPrintSlips.AutoSize = true;
        chkPrintSlips.Location = new Point(172, 16);
        chkPrintSlips.Name = "chkPrintSlips";
        chkPrintSlips.Size = new Size(121, 19);
        chkPrintSlips.TabIndex = 0;
        chkPrintSlips.Text = "Печатать слипы";
        chkPrintSlips.UseVisualStyleBackColor = true;
        // 
        // KicbControl
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(chkPrintSlips);
        Name = "KicbControl";
        Size = new Size(378, 59);
        ResumeLayout(false);
        PerformLayout();
    }
}

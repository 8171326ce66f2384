using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Controls.PaymentSystems;

/// <summary>
/// Settings of KICB payments on Windows (type kicb), as KicbService reads them: the address of
/// the bank's service and whether slips are printed.
/// </summary>
public class KicbWinControl : BasePaymentControl
{
    private Label label1;
    private TextBox txtServiceAddress;
    private CheckBox chkPrintSlips;
    private System.ComponentModel.IContainer components = null;

    public KicbWinControl()
    {
        InitializeComponent();
    }

    public override Task SetConfig(JObject config)
    {
        // An empty config keeps the designer defaults.
        if (config.Count == 0) return Task.CompletedTask;
        txtServiceAddress.Text = config.ContainsKey("serviceAddress") ? Helper.getString(config, "serviceAddress") : string.Empty;
        chkPrintSlips.Checked = config.ContainsKey("printSlips") && Helper.getBool(config, "printSlips");
        return Task.CompletedTask;
    }

    public override JObject GetConfig()
    {
        var serviceAddress = txtServiceAddress.Text.Trim();
        if (!string.IsNullOrEmpty(serviceAddress))
        {
            // Constructing a Uri throws on a malformed or relative address, so a bad address
            // aborts the save.
            new Uri(serviceAddress); // just for check
        }

        return new JObject
        {
            ["serviceAddress"] = serviceAddress,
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
        label1 = new Label();
        txtServiceAddress = new TextBox();
        chkPrintSlips = new CheckBox();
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
        // txtServiceAddress
        // 
        txtServiceAddress.Location = new Point(172, 14);
        txtServiceAddress.Name = "txtServiceAddress";
        txtServiceAddress.Size = new Size(190, 23);
        txtServiceAddress.TabIndex = 0;
        // 
        // chkPrintSlips
        // 
        chkPrintSlips.AutoSize = true;
        chkPrintSlips.Location = new Point(172, 45);
        chkPrintSlips.Name = "chkPrintSlips";
        chkPrintSlips.Size = new Size(121, 19);
        chkPrintSlips.TabIndex = 1;
        chkPrintSlips.Text = "Печатать слипы";
        chkPrintSlips.UseVisualStyleBackColor = true;
        // 
        // KicbWinControl
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(label1);
        Controls.Add(txtServiceAddress);
        Controls.Add(chkPrintSlips);
        Name = "KicbWinControl";
        Size = new Size(378, 88);
        ResumeLayout(false);
        PerformLayout();
    }
}

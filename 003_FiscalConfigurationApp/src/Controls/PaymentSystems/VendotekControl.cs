/*
 * Edits a terminal's TCP host and port. SetConfig shows both values as text. GetConfig returns the
 * host as a string and the port as an integer, and leaves ipPort out when its box is blank. A port
 * that is not a number throws, so the caller gets no object.
 */
using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Controls.PaymentSystems;

/// <summary>
/// Settings of the Vendotek terminal (type vendotek), as VendotekService reads them: the
/// terminal's TCP address ipHost and port ipPort.
/// </summary>
public class VendotekControl : BasePaymentControl
{
    private Label label1;
    private TextBox txtIpHost;
    private Label label2;
    private TextBox txtIpPort;
    private System.ComponentModel.IContainer components = null;

    public VendotekControl()
    {
        InitializeComponent();
    }

    public override Task SetConfig(JObject config)
    {
        // An empty config keeps the designer defaults.
        if (config.Count == 0) return Task.CompletedTask;
        txtIpHost.Text = config.ContainsKey("ipHost") ? Helper.getString(config, "ipHost") : string.Empty;
        txtIpPort.Text = config.ContainsKey("ipPort") ? Helper.getString(config, "ipPort") : string.Empty;
        return Task.CompletedTask;
    }

    public override JObject GetConfig()
    {
        // The host is always written, even as "".
        var result = new JObject
        {
            ["ipHost"] = txtIpHost.Text.Trim(),
        };

        // The service reads the port as a number.
        var ipPort = txtIpPort.Text.Trim();
        if (!string.IsNullOrEmpty(ipPort))
        {
            // int.TryParse accepts any value in int range and an optional sign, so "8080" gives
            // 8080, while "80a" throws with the message below.
            if (!int.TryParse(ipPort, out int ipPortValue))
                throw new Exception("Порт должен быть числом");
            result["ipPort"] = ipPortValue;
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
        txtIpHost = new TextBox();
        label2 = new Label();
        txtIpPort = new TextBox();
        SuspendLayout();
        // 
        // label1
        // 
        label1.AutoSize = true;
        label1.Location = new Point(39, 17);
        label1.Name = "label1";
        label1.Size = new Size(129, 15);
        label1.TabIndex = 100;
        label1.Text = "IP-адрес терминала";
        // 
        // txtIpHost
        // 
        txtIpHost.Location = new Point(172, 14);
        txtIpHost.Name = "txtIpHost";
        txtIpHost.Size = new Size(190, 23);
        txtIpHost.TabIndex = 0;
        // 
        // label2
        // 
        label2.AutoSize = true;
        label2.Location = new Point(137, 46);
        label2.Name = "label2";
        label2.Size = new Size(31, 15);
        label2.TabIndex = 101;
        label2.Text = "Порт";
        // 
        // txtIpPort
        // 
        txtIpPort.Location = new Point(172, 43);
        txtIpPort.Name = "txtIpPort";
        txtIpPort.Size = new Size(190, 23);
        txtIpPort.TabIndex = 1;
        // 
        // VendotekControl
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(label1);
        Controls.Add(txtIpHost);
        Controls.Add(label2);
        Controls.Add(txtIpPort);
        Name = "VendotekControl";
        Size = new Size(378, 88);
        ResumeLayout(false);
        PerformLayout();
    }
}

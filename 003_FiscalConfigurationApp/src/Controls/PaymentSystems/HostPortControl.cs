/*
 * Edits a terminal's host and port as a two-key JSON config: SetConfig fills the two text boxes
 * and GetConfig reads them back trimmed, checking only that a non-empty port parses as an int. The
 * constructor is protected, so the panel is created only as a derived class.
 */
using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Controls.PaymentSystems;

/// <summary>
/// The panel the terminal types reached by host and port share. Each type has its own class
/// deriving from this one, and the panel takes that class's name.
/// </summary>
public class HostPortControl : BasePaymentControl
{
    private Label label1;
    private TextBox txtHost;
    private Label label2;
    private TextBox txtPort;
    private System.ComponentModel.IContainer components = null;

    protected HostPortControl()
    {
        InitializeComponent();
    }

    public override Task SetConfig(JObject config)
    {
        // An empty config keeps the designer defaults.
        if (config.Count == 0) return Task.CompletedTask;
        // A non-empty config that lacks a key clears that box, so a config with only "host" leaves
        // the port box empty.
        txtHost.Text = config.ContainsKey("host") ? Helper.getString(config, "host") : string.Empty;
        txtPort.Text = config.ContainsKey("port") ? Helper.getString(config, "port") : string.Empty;
        return Task.CompletedTask;
    }

    public override JObject GetConfig()
    {
        var port = txtPort.Text.Trim();
        // The check runs before the JObject is built: " 8080 " is saved as "8080", an empty port
        // is saved as "", and "80a" throws.
        if (!string.IsNullOrEmpty(port) && !int.TryParse(port, out _))
            throw new Exception("Порт должен быть числом");

        // Both are text: PosSoftService joins them into ws://host:port.
        return new JObject
        {
            ["host"] = txtHost.Text.Trim(),
            ["port"] = port,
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
        txtHost = new TextBox();
        label2 = new Label();
        txtPort = new TextBox();
        SuspendLayout();
        // 
        // label1
        // 
        label1.AutoSize = true;
        label1.Location = new Point(137, 17);
        label1.Name = "label1";
        label1.Size = new Size(31, 15);
        label1.TabIndex = 100;
        label1.Text = "Хост";
        // 
        // txtHost
        // 
        txtHost.Location = new Point(172, 14);
        txtHost.Name = "txtHost";
        txtHost.Size = new Size(190, 23);
        txtHost.TabIndex = 0;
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
        // txtPort
        // 
        txtPort.Location = new Point(172, 43);
        txtPort.Name = "txtPort";
        txtPort.Size = new Size(190, 23);
        txtPort.TabIndex = 1;
        // 
        // the panel, named after the class built
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(label1);
        Controls.Add(txtHost);
        Controls.Add(label2);
        Controls.Add(txtPort);
        Name = GetType().Name;
        Size = new Size(378, 88);
        ResumeLayout(false);
        PerformLayout();
    }
}

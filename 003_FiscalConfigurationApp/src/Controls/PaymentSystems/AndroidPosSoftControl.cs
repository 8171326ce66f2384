/*
 * Edits a payment settings object with the keys serviceAction and servicePackage, each taken from
 * an editable combo box that holds one preset value. The constructor selects those presets after
 * InitializeComponent builds the combos, so a control with no stored values still reports them
 * from GetConfig.
 */
using Commons.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Controls.PaymentSystems;

public class AndroidPosSoftControl : BasePaymentControl
{
    private Label label20;
    private ComboBox cmbPackage;
    private Label label21;
    private ComboBox cmbService;
    private System.ComponentModel.IContainer components = null;

    public AndroidPosSoftControl()
    {
        InitializeComponent();
        
        // Must follow InitializeComponent, which creates the combos and their items.
        cmbService.SelectedIndex = 0;
        cmbPackage.SelectedIndex = 0;
    }

    public override Task SetConfig(JObject config)
    {
        // An empty object keeps the presets chosen in the constructor.
        if (config.Count == 0) return Task.CompletedTask;
        // serviceAction
        cmbService.Text = Helper.getString(config, "serviceAction");
        cmbPackage.Text = Helper.getString(config, "servicePackage");
        return Task.CompletedTask;
    }

    public override JObject GetConfig()
    {
        // Only serviceAction is trimmed; servicePackage is stored exactly as typed.
        return new JObject
        {
            ["serviceAction"] = cmbService.Text?.Trim() ?? string.Empty,
            ["servicePackage"] = cmbPackage.Text,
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
        label20 = new Label();
        cmbPackage = new ComboBox();
        label21 = new Label();
        cmbService = new ComboBox();
        SuspendLayout();
        // 
        // label20
        // 
        label20.AutoSize = true;
        label20.Location = new Point(36, 48);
        label20.Name = "label20";
        label20.Size = new Size(39, 15);
        label20.TabIndex = 47;
        label20.Text = "Пакет";
        // 
        // cmbPackage
        // 
        cmbPackage.FormattingEnabled = true;
        cmbPackage.Items.AddRange(new object[] { "com.possoft.psapos" });
        cmbPackage.Location = new Point(81, 45);
        cmbPackage.Name = "cmbPackage";
        cmbPackage.Size = new Size(200, 23);
        cmbPackage.TabIndex = 33;
        // 
        // label21
        // 
        label21.AutoSize = true;
        label21.Location = new Point(28, 19);
        label21.Name = "label21";
        label21.Size = new Size(47, 15);
        label21.TabIndex = 46;
        label21.Text = "Сервис";
        // 
        // cmbService
        // 
        cmbService.FormattingEnabled = true;
        cmbService.Items.AddRange(new object[] { "com.possoft.baseapp.ecr.LAUNCH" });
        cmbService.Location = new Point(81, 16);
        cmbService.Name = "cmbService";
        cmbService.Size = new Size(200, 23);
        cmbService.TabIndex = 32;
        // 
        // AndroidPosSoftControl
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(label20);
        Controls.Add(cmbPackage);
        Controls.Add(label21);
        Controls.Add(cmbService);
        Name = "AndroidPosSoftControl";
        Size = new Size(378, 89);
        ResumeLayout(false);
        PerformLayout();
    }
}

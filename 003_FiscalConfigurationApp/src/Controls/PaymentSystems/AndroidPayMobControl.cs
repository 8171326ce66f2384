/*
 * Edits a payment settings object with the keys service, serverId, password and fullRefunds, using
 * two editable combo boxes, a masked text box and a check box. SetConfig fills the controls from a
 * JObject, and GetConfig builds a fresh JObject from them. The first server entry stands for an
 * empty serverId in both directions.
 */
using Commons.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Controls.PaymentSystems;

public class AndroidPayMobControl : BasePaymentControl
{
    private CheckBox chkFullRefunds;
    private Label label20;
    private ComboBox cmbServerId;
    private Label label21;
    private ComboBox cmbService;
    private TextBox txtPassword;
    private Label label25;
    private System.ComponentModel.IContainer components = null;

    public AndroidPayMobControl()
    {
        InitializeComponent();
    }

    public override Task SetConfig(JObject config)
    {
        // An empty object returns before any control is touched, so the designer defaults stay.
        if (config.Count == 0) return Task.CompletedTask;
        cmbService.Text = Helper.getString(config, "service");
        var serverId = Helper.getString(config, "serverId");
        // An empty or absent serverId selects item 0, and GetConfig turns that back into an empty
        // string.
        if (string.IsNullOrEmpty(serverId))
        {
            cmbServerId.SelectedIndex = 0;
        }
        else
        {
            cmbServerId.Text = serverId;
        }
        txtPassword.Text = Helper.getString(config, "password");
        // A missing fullRefunds key leaves the box unchecked.
        chkFullRefunds.Checked = config.ContainsKey("fullRefunds") && Helper.getBool(config, "fullRefunds");
        return Task.CompletedTask;
    }

    public override JObject GetConfig()
    {
        // Service and password are trimmed. Selecting the default server entry writes serverId as
        // "".
        return new JObject
        {
            ["service"] = cmbService.Text?.Trim() ?? string.Empty,
            ["serverId"] = cmbServerId.SelectedIndex != 0 ? cmbServerId.Text : string.Empty,
            ["password"] = txtPassword.Text?.Trim() ?? string.Empty,
            ["fullRefunds"] = chkFullRefunds.Checked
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
        chkFullRefunds = new CheckBox();
        label20 = new Label();
        cmbServerId = new ComboBox();
        label21 = new Label();
        cmbService = new ComboBox();
        txtPassword = new TextBox();
        label25 = new Label();
        SuspendLayout();
        // 
        // chkFullRefunds
        // 
        chkFullRefunds.AutoSize = true;
        chkFullRefunds.Location = new Point(164, 101);
        chkFullRefunds.Name = "chkFullRefunds";
        chkFullRefunds.Size = new Size(165, 19);
        chkFullRefunds.TabIndex = 40;
        chkFullRefunds.Text = "Только полные возвраты";
        chkFullRefunds.UseVisualStyleBackColor = true;
        // 
        // label20
        // 
        label20.AutoSize = true;
        label20.Location = new Point(20, 75);
        label20.Name = "label20";
        label20.Size = new Size(141, 15);
        label20.TabIndex = 47;
        label20.Text = "Идентификатор сервера";
        // 
        // cmbServerId
        // 
        cmbServerId.FormattingEnabled = true;
        cmbServerId.Items.AddRange(new object[] { "(по умолчанию)", "ru.m4bank.cct.cbt", "ru.m4bank.cct.dos", "alga.odengi", "halyk.odengi", "core.obank" });
        cmbServerId.Location = new Point(164, 72);
        cmbServerId.Name = "cmbServerId";
        cmbServerId.Size = new Size(182, 23);
        cmbServerId.TabIndex = 33;
        // 
        // label21
        // 
        label21.AutoSize = true;
        label21.Location = new Point(66, 47);
        label21.Name = "label21";
        label21.Size = new Size(94, 15);
        label21.TabIndex = 46;
        label21.Text = "Сервис PayMob";
        // 
        // cmbService
        // 
        cmbService.FormattingEnabled = true;
        cmbService.Items.AddRange(new object[] { "ru.m4bank.cct", "ru.m4bank.kg", "ru.m4bank.softpos.dos" });
        cmbService.Location = new Point(164, 43);
        cmbService.Name = "cmbService";
        cmbService.Size = new Size(182, 23);
        cmbService.TabIndex = 32;
        // 
        // txtPassword
        // 
        txtPassword.Location = new Point(164, 14);
        txtPassword.Name = "txtPassword";
        txtPassword.PasswordChar = '*';
        txtPassword.Size = new Size(182, 23);
        txtPassword.TabIndex = 31;
        // 
        // label25
        // 
        label25.AutoSize = true;
        label25.Location = new Point(64, 17);
        label25.Name = "label25";
        label25.Size = new Size(96, 15);
        label25.TabIndex = 41;
        label25.Text = "Пароль PayMob";
        // 
        // AndroidPayMobControl
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(chkFullRefunds);
        Controls.Add(label20);
        Controls.Add(cmbServerId);
        Controls.Add(label21);
        Controls.Add(cmbService);
        Controls.Add(txtPassword);
        Controls.Add(label25);
        Name = "AndroidPayMobControl";
        Size = new Size(369, 163);
        ResumeLayout(false);
        PerformLayout();
    }
}

namespace FiscalConfigurationApp.Controls.PaymentSystems;

partial class PayMobControl
{
    private System.ComponentModel.IContainer components = null;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.txtRequestTimeoutInSeconds = new System.Windows.Forms.NumericUpDown();
        this.chkWindowsPayMobFullRefunds = new System.Windows.Forms.CheckBox();
        this.chkUseWeb = new System.Windows.Forms.CheckBox();
        this.chkUseUSB = new System.Windows.Forms.CheckBox();
        this.label20 = new System.Windows.Forms.Label();
        this.cmbServerId = new System.Windows.Forms.ComboBox();
        this.label23 = new System.Windows.Forms.Label();
        this.label21 = new System.Windows.Forms.Label();
        this.cmbUsbDevice = new System.Windows.Forms.ComboBox();
        this.cmbService = new System.Windows.Forms.ComboBox();
        this.txtWebAddress = new System.Windows.Forms.TextBox();
        this.label24 = new System.Windows.Forms.Label();
        this.txtPassword = new System.Windows.Forms.TextBox();
        this.label25 = new System.Windows.Forms.Label();
        this.label22 = new System.Windows.Forms.Label();
        ((System.ComponentModel.ISupportInitialize)(this.txtRequestTimeoutInSeconds)).BeginInit();
        this.SuspendLayout();
        // 
        // txtRequestTimeoutInSeconds
        // 
        this.txtRequestTimeoutInSeconds.Location = new System.Drawing.Point(164, 222);
        this.txtRequestTimeoutInSeconds.Maximum = new decimal(new int[] { 600, 0, 0, 0 });
        this.txtRequestTimeoutInSeconds.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
        this.txtRequestTimeoutInSeconds.Name = "txtRequestTimeoutInSeconds";
        this.txtRequestTimeoutInSeconds.Size = new System.Drawing.Size(120, 23);
        this.txtRequestTimeoutInSeconds.TabIndex = 38;
        this.txtRequestTimeoutInSeconds.Value = new decimal(new int[] { 60, 0, 0, 0 });
        // 
        // chkWindowsPayMobFullRefunds
        // 
        this.chkWindowsPayMobFullRefunds.AutoSize = true;
        this.chkWindowsPayMobFullRefunds.Location = new System.Drawing.Point(119, 284);
        this.chkWindowsPayMobFullRefunds.Name = "chkWindowsPayMobFullRefunds";
        this.chkWindowsPayMobFullRefunds.Size = new System.Drawing.Size(165, 19);
        this.chkWindowsPayMobFullRefunds.TabIndex = 40;
        this.chkWindowsPayMobFullRefunds.Text = "Только полные возвраты";
        this.chkWindowsPayMobFullRefunds.UseVisualStyleBackColor = true;
        // 
        // chkUseWeb
        // 
        this.chkUseWeb.AutoSize = true;
        this.chkUseWeb.Location = new System.Drawing.Point(20, 160);
        this.chkUseWeb.Name = "chkUseWeb";
        this.chkUseWeb.Size = new System.Drawing.Size(144, 19);
        this.chkUseWeb.TabIndex = 36;
        this.chkUseWeb.Text = "Использовать сервер";
        this.chkUseWeb.UseVisualStyleBackColor = true;
        // 
        // chkUseUSB
        // 
        this.chkUseUSB.AutoSize = true;
        this.chkUseUSB.Location = new System.Drawing.Point(17, 101);
        this.chkUseUSB.Name = "chkUseUSB";
        this.chkUseUSB.Size = new System.Drawing.Size(192, 19);
        this.chkUseUSB.TabIndex = 34;
        this.chkUseUSB.Text = "Использовать USB устройство";
        this.chkUseUSB.UseVisualStyleBackColor = true;
        // 
        // label20
        // 
        this.label20.AutoSize = true;
        this.label20.Location = new System.Drawing.Point(17, 75);
        this.label20.Name = "label20";
        this.label20.Size = new System.Drawing.Size(141, 15);
        this.label20.TabIndex = 47;
        this.label20.Text = "Идентификатор сервера";
        // 
        // cmbServerId
        // 
        this.cmbServerId.FormattingEnabled = true;
        this.cmbServerId.Items.AddRange(new object[] {
            "(по умолчанию)",
            "ru.m4bank.cct.cbt",
            "ru.m4bank.cct.dos",
            "alga.odengi",
            "halyk.odengi",
            "core.obank",
            "core.finca"});
        this.cmbServerId.Location = new System.Drawing.Point(164, 72);
        this.cmbServerId.Name = "cmbServerId";
        this.cmbServerId.Size = new System.Drawing.Size(182, 23);
        this.cmbServerId.TabIndex = 33;
        // 
        // label23
        // 
        this.label23.AutoSize = true;
        this.label23.Location = new System.Drawing.Point(60, 128);
        this.label23.Name = "label23";
        this.label23.Size = new System.Drawing.Size(70, 15);
        this.label23.TabIndex = 45;
        this.label23.Text = "Устройство";
        // 
        // label21
        // 
        this.label21.AutoSize = true;
        this.label21.Location = new System.Drawing.Point(80, 46);
        this.label21.Name = "label21";
        this.label21.Size = new System.Drawing.Size(78, 15);
        this.label21.TabIndex = 46;
        this.label21.Text = "Имя сервиса";
        // 
        // cmbUsbDevice
        // 
        this.cmbUsbDevice.DisplayMember = "Value";
        this.cmbUsbDevice.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cmbUsbDevice.FormattingEnabled = true;
        this.cmbUsbDevice.Location = new System.Drawing.Point(136, 125);
        this.cmbUsbDevice.Name = "cmbUsbDevice";
        this.cmbUsbDevice.Size = new System.Drawing.Size(210, 23);
        this.cmbUsbDevice.TabIndex = 35;
        this.cmbUsbDevice.ValueMember = "Key";
        // 
        // cmbService
        // 
        this.cmbService.FormattingEnabled = true;
        this.cmbService.Items.AddRange(new object[] {
            "ru.m4bank.cct",
            "ru.m4bank.kg",
            "ru.m4bank.softpos.dos",
            "ru.m4bank.softpos.fincabank"});
        this.cmbService.Location = new System.Drawing.Point(164, 43);
        this.cmbService.Name = "cmbService";
        this.cmbService.Size = new System.Drawing.Size(182, 23);
        this.cmbService.TabIndex = 32;
        // 
        // txtWebAddress
        // 
        this.txtWebAddress.Location = new System.Drawing.Point(136, 184);
        this.txtWebAddress.Name = "txtWebAddress";
        this.txtWebAddress.Size = new System.Drawing.Size(210, 23);
        this.txtWebAddress.TabIndex = 37;
        // 
        // label24
        // 
        this.label24.AutoSize = true;
        this.label24.Location = new System.Drawing.Point(44, 188);
        this.label24.Name = "label24";
        this.label24.Size = new System.Drawing.Size(87, 15);
        this.label24.TabIndex = 42;
        this.label24.Text = "Адрес сервера";
        // 
        // txtPassword
        // 
        this.txtPassword.Location = new System.Drawing.Point(164, 14);
        this.txtPassword.Name = "txtPassword";
        this.txtPassword.PasswordChar = '*';
        this.txtPassword.Size = new System.Drawing.Size(182, 23);
        this.txtPassword.TabIndex = 31;
        // 
        // label25
        // 
        this.label25.AutoSize = true;
        this.label25.Location = new System.Drawing.Point(65, 17);
        this.label25.Name = "label25";
        this.label25.Size = new System.Drawing.Size(96, 15);
        this.label25.TabIndex = 41;
        this.label25.Text = "Пароль сервиса";
        // 
        // label22
        // 
        this.label22.AutoSize = true;
        this.label22.Location = new System.Drawing.Point(30, 226);
        this.label22.Name = "label22";
        this.label22.Size = new System.Drawing.Size(131, 15);
        this.label22.TabIndex = 43;
        this.label22.Text = "Таймаут устройства, с.";
        // 
        // PayMobControl
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.Controls.Add(this.txtRequestTimeoutInSeconds);
        this.Controls.Add(this.chkWindowsPayMobFullRefunds);
        this.Controls.Add(this.chkUseWeb);
        this.Controls.Add(this.chkUseUSB);
        this.Controls.Add(this.label20);
        this.Controls.Add(this.cmbServerId);
        this.Controls.Add(this.label23);
        this.Controls.Add(this.label21);
        this.Controls.Add(this.cmbUsbDevice);
        this.Controls.Add(this.cmbService);
        this.Controls.Add(this.txtWebAddress);
        this.Controls.Add(this.label24);
        this.Controls.Add(this.txtPassword);
        this.Controls.Add(this.label25);
        this.Controls.Add(this.label22);
        this.Name = "PayMobControl";
        this.Size = new System.Drawing.Size(369, 337);
        ((System.ComponentModel.ISupportInitialize)(this.txtRequestTimeoutInSeconds)).EndInit();
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    private System.Windows.Forms.NumericUpDown txtRequestTimeoutInSeconds;
    private System.Windows.Forms.CheckBox chkWindowsPayMobFullRefunds;
    private System.Windows.Forms.CheckBox chkUseWeb;
    private System.Windows.Forms.CheckBox chkUseUSB;
    private System.Windows.Forms.Label label20;
    private System.Windows.Forms.ComboBox cmbServerId;
    private System.Windows.Forms.Label label23;
    private System.Windows.Forms.Label label21;
    private System.Windows.Forms.ComboBox cmbUsbDevice;
    private System.Windows.Forms.ComboBox cmbService;
    private System.Windows.Forms.TextBox txtWebAddress;
    private System.Windows.Forms.Label label24;
    private System.Windows.Forms.TextBox txtPassword;
    private System.Windows.Forms.Label label25;
    private System.Windows.Forms.Label label22;
}

namespace FiscalConfigurationApp.Controls.Integrations;

partial class RKeeperControl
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
        this.label1 = new System.Windows.Forms.Label();
        this.txtDomain = new System.Windows.Forms.TextBox();
        this.label2 = new System.Windows.Forms.Label();
        this.txtPort = new System.Windows.Forms.TextBox();
        this.label3 = new System.Windows.Forms.Label();
        this.txtUsername = new System.Windows.Forms.TextBox();
        this.label4 = new System.Windows.Forms.Label();
        this.txtPassword = new System.Windows.Forms.TextBox();
        this.SuspendLayout();
        // 
        // label1
        // 
        this.label1.AutoSize = true;
        this.label1.Location = new System.Drawing.Point(74, 17);
        this.label1.Name = "label1";
        this.label1.Size = new System.Drawing.Size(94, 15);
        this.label1.TabIndex = 100;
        this.label1.Text = "Адрес сервера";
        // 
        // txtDomain
        // 
        this.txtDomain.Location = new System.Drawing.Point(172, 14);
        this.txtDomain.Name = "txtDomain";
        this.txtDomain.Size = new System.Drawing.Size(300, 23);
        this.txtDomain.TabIndex = 0;
        // 
        // label2
        // 
        this.label2.AutoSize = true;
        this.label2.Location = new System.Drawing.Point(137, 46);
        this.label2.Name = "label2";
        this.label2.Size = new System.Drawing.Size(31, 15);
        this.label2.TabIndex = 101;
        this.label2.Text = "Порт";
        // 
        // txtPort
        // 
        this.txtPort.Location = new System.Drawing.Point(172, 43);
        this.txtPort.Name = "txtPort";
        this.txtPort.Size = new System.Drawing.Size(190, 23);
        this.txtPort.TabIndex = 1;
        // 
        // label3
        // 
        this.label3.AutoSize = true;
        this.label3.Location = new System.Drawing.Point(78, 75);
        this.label3.Name = "label3";
        this.label3.Size = new System.Drawing.Size(90, 15);
        this.label3.TabIndex = 102;
        this.label3.Text = "Пользователь";
        // 
        // txtUsername
        // 
        this.txtUsername.Location = new System.Drawing.Point(172, 72);
        this.txtUsername.Name = "txtUsername";
        this.txtUsername.Size = new System.Drawing.Size(190, 23);
        this.txtUsername.TabIndex = 2;
        // 
        // label4
        // 
        this.label4.AutoSize = true;
        this.label4.Location = new System.Drawing.Point(121, 104);
        this.label4.Name = "label4";
        this.label4.Size = new System.Drawing.Size(47, 15);
        this.label4.TabIndex = 103;
        this.label4.Text = "Пароль";
        // 
        // txtPassword
        // 
        this.txtPassword.Location = new System.Drawing.Point(172, 101);
        this.txtPassword.Name = "txtPassword";
        this.txtPassword.PasswordChar = '*';
        this.txtPassword.Size = new System.Drawing.Size(190, 23);
        this.txtPassword.TabIndex = 3;
        // 
        // RKeeperControl
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.Controls.Add(this.label1);
        this.Controls.Add(this.txtDomain);
        this.Controls.Add(this.label2);
        this.Controls.Add(this.txtPort);
        this.Controls.Add(this.label3);
        this.Controls.Add(this.txtUsername);
        this.Controls.Add(this.label4);
        this.Controls.Add(this.txtPassword);
        this.Name = "RKeeperControl";
        this.Size = new System.Drawing.Size(490, 146);
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.TextBox txtDomain;
    private System.Windows.Forms.Label label2;
    private System.Windows.Forms.TextBox txtPort;
    private System.Windows.Forms.Label label3;
    private System.Windows.Forms.TextBox txtUsername;
    private System.Windows.Forms.Label label4;
    private System.Windows.Forms.TextBox txtPassword;
}

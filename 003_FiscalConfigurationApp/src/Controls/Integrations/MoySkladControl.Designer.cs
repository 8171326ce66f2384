namespace FiscalConfigurationApp.Controls.Integrations;

partial class MoySkladControl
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
        this.txtAccountMark = new System.Windows.Forms.TextBox();
        this.label2 = new System.Windows.Forms.Label();
        this.txtAccessToken = new System.Windows.Forms.TextBox();
        this.label3 = new System.Windows.Forms.Label();
        this.txtSecretKey = new System.Windows.Forms.TextBox();
        this.label4 = new System.Windows.Forms.Label();
        this.txtActivationToken = new System.Windows.Forms.TextBox();
        this.label5 = new System.Windows.Forms.Label();
        this.txtBalancesLogin = new System.Windows.Forms.TextBox();
        this.label6 = new System.Windows.Forms.Label();
        this.txtBalancesLoginPassword = new System.Windows.Forms.TextBox();
        this.label7 = new System.Windows.Forms.Label();
        this.txtCustomEntityDocMapping = new System.Windows.Forms.TextBox();
        this.label8 = new System.Windows.Forms.Label();
        this.txtCustomEntityBalanceMapping = new System.Windows.Forms.TextBox();
        this.label9 = new System.Windows.Forms.Label();
        this.txtStoreId = new System.Windows.Forms.TextBox();
        this.label10 = new System.Windows.Forms.Label();
        this.txtSalesTax = new System.Windows.Forms.TextBox();
        this.label11 = new System.Windows.Forms.Label();
        this.txtPort = new System.Windows.Forms.TextBox();
        this.SuspendLayout();
        // 
        // label1
        // 
        this.label1.AutoSize = true;
        this.label1.Location = new System.Drawing.Point(67, 17);
        this.label1.Name = "label1";
        this.label1.Size = new System.Drawing.Size(101, 15);
        this.label1.TabIndex = 100;
        this.label1.Text = "Метка аккаунта";
        // 
        // txtAccountMark
        // 
        this.txtAccountMark.Location = new System.Drawing.Point(172, 14);
        this.txtAccountMark.Name = "txtAccountMark";
        this.txtAccountMark.Size = new System.Drawing.Size(190, 23);
        this.txtAccountMark.TabIndex = 0;
        // 
        // label2
        // 
        this.label2.AutoSize = true;
        this.label2.Location = new System.Drawing.Point(74, 46);
        this.label2.Name = "label2";
        this.label2.Size = new System.Drawing.Size(94, 15);
        this.label2.TabIndex = 101;
        this.label2.Text = "Токен доступа";
        // 
        // txtAccessToken
        // 
        this.txtAccessToken.Location = new System.Drawing.Point(172, 43);
        this.txtAccessToken.Name = "txtAccessToken";
        this.txtAccessToken.Size = new System.Drawing.Size(300, 23);
        this.txtAccessToken.TabIndex = 1;
        // 
        // label3
        // 
        this.label3.AutoSize = true;
        this.label3.Location = new System.Drawing.Point(67, 75);
        this.label3.Name = "label3";
        this.label3.Size = new System.Drawing.Size(101, 15);
        this.label3.TabIndex = 102;
        this.label3.Text = "Секретный ключ";
        // 
        // txtSecretKey
        // 
        this.txtSecretKey.Location = new System.Drawing.Point(172, 72);
        this.txtSecretKey.Name = "txtSecretKey";
        this.txtSecretKey.Size = new System.Drawing.Size(300, 23);
        this.txtSecretKey.TabIndex = 2;
        // 
        // label4
        // 
        this.label4.AutoSize = true;
        this.label4.Location = new System.Drawing.Point(60, 104);
        this.label4.Name = "label4";
        this.label4.Size = new System.Drawing.Size(108, 15);
        this.label4.TabIndex = 103;
        this.label4.Text = "Токен активации";
        // 
        // txtActivationToken
        // 
        this.txtActivationToken.Location = new System.Drawing.Point(172, 101);
        this.txtActivationToken.Name = "txtActivationToken";
        this.txtActivationToken.Size = new System.Drawing.Size(300, 23);
        this.txtActivationToken.TabIndex = 3;
        // 
        // label5
        // 
        this.label5.AutoSize = true;
        this.label5.Location = new System.Drawing.Point(60, 133);
        this.label5.Name = "label5";
        this.label5.Size = new System.Drawing.Size(108, 15);
        this.label5.TabIndex = 104;
        this.label5.Text = "Логин (остатки)";
        // 
        // txtBalancesLogin
        // 
        this.txtBalancesLogin.Location = new System.Drawing.Point(172, 130);
        this.txtBalancesLogin.Name = "txtBalancesLogin";
        this.txtBalancesLogin.Size = new System.Drawing.Size(190, 23);
        this.txtBalancesLogin.TabIndex = 4;
        // 
        // label6
        // 
        this.label6.AutoSize = true;
        this.label6.Location = new System.Drawing.Point(53, 162);
        this.label6.Name = "label6";
        this.label6.Size = new System.Drawing.Size(115, 15);
        this.label6.TabIndex = 105;
        this.label6.Text = "Пароль (остатки)";
        // 
        // txtBalancesLoginPassword
        // 
        this.txtBalancesLoginPassword.Location = new System.Drawing.Point(172, 159);
        this.txtBalancesLoginPassword.Name = "txtBalancesLoginPassword";
        this.txtBalancesLoginPassword.PasswordChar = '*';
        this.txtBalancesLoginPassword.Size = new System.Drawing.Size(190, 23);
        this.txtBalancesLoginPassword.TabIndex = 5;
        // 
        // label7
        // 
        this.label7.AutoSize = true;
        this.label7.Location = new System.Drawing.Point(18, 191);
        this.label7.Name = "label7";
        this.label7.Size = new System.Drawing.Size(150, 15);
        this.label7.TabIndex = 106;
        this.label7.Text = "Справочник документов";
        // 
        // txtCustomEntityDocMapping
        // 
        this.txtCustomEntityDocMapping.Location = new System.Drawing.Point(172, 188);
        this.txtCustomEntityDocMapping.Name = "txtCustomEntityDocMapping";
        this.txtCustomEntityDocMapping.Size = new System.Drawing.Size(300, 23);
        this.txtCustomEntityDocMapping.TabIndex = 6;
        // 
        // label8
        // 
        this.label8.AutoSize = true;
        this.label8.Location = new System.Drawing.Point(32, 220);
        this.label8.Name = "label8";
        this.label8.Size = new System.Drawing.Size(136, 15);
        this.label8.TabIndex = 107;
        this.label8.Text = "Справочник остатков";
        // 
        // txtCustomEntityBalanceMapping
        // 
        this.txtCustomEntityBalanceMapping.Location = new System.Drawing.Point(172, 217);
        this.txtCustomEntityBalanceMapping.Name = "txtCustomEntityBalanceMapping";
        this.txtCustomEntityBalanceMapping.Size = new System.Drawing.Size(300, 23);
        this.txtCustomEntityBalanceMapping.TabIndex = 7;
        // 
        // label9
        // 
        this.label9.AutoSize = true;
        this.label9.Location = new System.Drawing.Point(60, 249);
        this.label9.Name = "label9";
        this.label9.Size = new System.Drawing.Size(108, 15);
        this.label9.TabIndex = 108;
        this.label9.Text = "ID точки продаж";
        // 
        // txtStoreId
        // 
        this.txtStoreId.Location = new System.Drawing.Point(172, 246);
        this.txtStoreId.Name = "txtStoreId";
        this.txtStoreId.Size = new System.Drawing.Size(300, 23);
        this.txtStoreId.TabIndex = 8;
        // 
        // label10
        // 
        this.label10.AutoSize = true;
        this.label10.Location = new System.Drawing.Point(95, 278);
        this.label10.Name = "label10";
        this.label10.Size = new System.Drawing.Size(73, 15);
        this.label10.TabIndex = 109;
        this.label10.Text = "Ставка НсП";
        // 
        // txtSalesTax
        // 
        this.txtSalesTax.Location = new System.Drawing.Point(172, 275);
        this.txtSalesTax.Name = "txtSalesTax";
        this.txtSalesTax.Size = new System.Drawing.Size(190, 23);
        this.txtSalesTax.TabIndex = 9;
        // 
        // label11
        // 
        this.label11.AutoSize = true;
        this.label11.Location = new System.Drawing.Point(137, 307);
        this.label11.Name = "label11";
        this.label11.Size = new System.Drawing.Size(31, 15);
        this.label11.TabIndex = 110;
        this.label11.Text = "Порт";
        // 
        // txtPort
        // 
        this.txtPort.Location = new System.Drawing.Point(172, 304);
        this.txtPort.Name = "txtPort";
        this.txtPort.Size = new System.Drawing.Size(190, 23);
        this.txtPort.TabIndex = 10;
        // 
        // MoySkladControl
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.Controls.Add(this.label1);
        this.Controls.Add(this.txtAccountMark);
        this.Controls.Add(this.label2);
        this.Controls.Add(this.txtAccessToken);
        this.Controls.Add(this.label3);
        this.Controls.Add(this.txtSecretKey);
        this.Controls.Add(this.label4);
        this.Controls.Add(this.txtActivationToken);
        this.Controls.Add(this.label5);
        this.Controls.Add(this.txtBalancesLogin);
        this.Controls.Add(this.label6);
        this.Controls.Add(this.txtBalancesLoginPassword);
        this.Controls.Add(this.label7);
        this.Controls.Add(this.txtCustomEntityDocMapping);
        this.Controls.Add(this.label8);
        this.Controls.Add(this.txtCustomEntityBalanceMapping);
        this.Controls.Add(this.label9);
        this.Controls.Add(this.txtStoreId);
        this.Controls.Add(this.label10);
        this.Controls.Add(this.txtSalesTax);
        this.Controls.Add(this.label11);
        this.Controls.Add(this.txtPort);
        this.AutoScroll = true;
        this.Name = "MoySkladControl";
        this.Size = new System.Drawing.Size(490, 349);
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.TextBox txtAccountMark;
    private System.Windows.Forms.Label label2;
    private System.Windows.Forms.TextBox txtAccessToken;
    private System.Windows.Forms.Label label3;
    private System.Windows.Forms.TextBox txtSecretKey;
    private System.Windows.Forms.Label label4;
    private System.Windows.Forms.TextBox txtActivationToken;
    private System.Windows.Forms.Label label5;
    private System.Windows.Forms.TextBox txtBalancesLogin;
    private System.Windows.Forms.Label label6;
    private System.Windows.Forms.TextBox txtBalancesLoginPassword;
    private System.Windows.Forms.Label label7;
    private System.Windows.Forms.TextBox txtCustomEntityDocMapping;
    private System.Windows.Forms.Label label8;
    private System.Windows.Forms.TextBox txtCustomEntityBalanceMapping;
    private System.Windows.Forms.Label label9;
    private System.Windows.Forms.TextBox txtStoreId;
    private System.Windows.Forms.Label label10;
    private System.Windows.Forms.TextBox txtSalesTax;
    private System.Windows.Forms.Label label11;
    private System.Windows.Forms.TextBox txtPort;
}

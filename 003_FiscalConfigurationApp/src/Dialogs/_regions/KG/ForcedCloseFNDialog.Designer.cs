namespace FiscalConfigurationApp.Dialogs._regions.KG
{
    partial class ForcedCloseFNDialog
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
            label1 = new System.Windows.Forms.Label();
            txtFmNumber = new System.Windows.Forms.TextBox();
            label2 = new System.Windows.Forms.Label();
            txtRegistrationNumber = new System.Windows.Forms.TextBox();
            label3 = new System.Windows.Forms.Label();
            txtCompanyName = new System.Windows.Forms.TextBox();
            label4 = new System.Windows.Forms.Label();
            txtTin = new System.Windows.Forms.TextBox();
            label5 = new System.Windows.Forms.Label();
            txtCashierName = new System.Windows.Forms.TextBox();
            label6 = new System.Windows.Forms.Label();
            txtUsername = new System.Windows.Forms.TextBox();
            label7 = new System.Windows.Forms.Label();
            txtPassword = new System.Windows.Forms.TextBox();
            btnCloseFN = new System.Windows.Forms.Button();
            btnCancel = new System.Windows.Forms.Button();
            SuspendLayout();
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(55, 15);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(61, 15);
            label1.TabIndex = 20;
            label1.Text = "Номер ФМ:";
            // 
            // txtFmNumber
            // 
            txtFmNumber.Location = new System.Drawing.Point(122, 12);
            txtFmNumber.Name = "txtFmNumber";
            txtFmNumber.ReadOnly = true;
            txtFmNumber.Size = new System.Drawing.Size(250, 23);
            txtFmNumber.TabIndex = 0;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(87, 44);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(29, 15);
            label2.TabIndex = 21;
            label2.Text = "РНМ:";
            // 
            // txtRegistrationNumber
            // 
            txtRegistrationNumber.Location = new System.Drawing.Point(122, 41);
            txtRegistrationNumber.Name = "txtRegistrationNumber";
            txtRegistrationNumber.ReadOnly = true;
            txtRegistrationNumber.Size = new System.Drawing.Size(250, 23);
            txtRegistrationNumber.TabIndex = 1;
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new System.Drawing.Point(55, 73);
            label3.Name = "label3";
            label3.Size = new System.Drawing.Size(61, 15);
            label3.TabIndex = 22;
            label3.Text = "Компания:";
            // 
            // txtCompanyName
            // 
            txtCompanyName.Location = new System.Drawing.Point(122, 70);
            txtCompanyName.Name = "txtCompanyName";
            txtCompanyName.ReadOnly = true;
            txtCompanyName.Size = new System.Drawing.Size(250, 23);
            txtCompanyName.TabIndex = 2;
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new System.Drawing.Point(87, 102);
            label4.Name = "label4";
            label4.Size = new System.Drawing.Size(29, 15);
            label4.TabIndex = 23;
            label4.Text = "ИНН:";
            // 
            // txtTin
            // 
            txtTin.Location = new System.Drawing.Point(122, 99);
            txtTin.Name = "txtTin";
            txtTin.ReadOnly = true;
            txtTin.Size = new System.Drawing.Size(250, 23);
            txtTin.TabIndex = 3;
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Location = new System.Drawing.Point(68, 141);
            label5.Name = "label5";
            label5.Size = new System.Drawing.Size(48, 15);
            label5.TabIndex = 24;
            label5.Text = "Кассир:";
            // 
            // txtCashierName
            // 
            txtCashierName.Location = new System.Drawing.Point(122, 138);
            txtCashierName.Name = "txtCashierName";
            txtCashierName.Size = new System.Drawing.Size(250, 23);
            txtCashierName.TabIndex = 4;
            // 
            // label6
            // 
            label6.AutoSize = true;
            label6.Location = new System.Drawing.Point(23, 170);
            label6.Name = "label6";
            label6.Size = new System.Drawing.Size(93, 15);
            label6.TabIndex = 25;
            label6.Text = "Логин портала:";
            // 
            // txtUsername
            // 
            txtUsername.Location = new System.Drawing.Point(122, 167);
            txtUsername.Name = "txtUsername";
            txtUsername.Size = new System.Drawing.Size(250, 23);
            txtUsername.TabIndex = 5;
            // 
            // label7
            // 
            label7.AutoSize = true;
            label7.Location = new System.Drawing.Point(17, 199);
            label7.Name = "label7";
            label7.Size = new System.Drawing.Size(99, 15);
            label7.TabIndex = 26;
            label7.Text = "Пароль портала:";
            // 
            // txtPassword
            // 
            txtPassword.Location = new System.Drawing.Point(122, 196);
            txtPassword.Name = "txtPassword";
            txtPassword.PasswordChar = '*';
            txtPassword.Size = new System.Drawing.Size(250, 23);
            txtPassword.TabIndex = 6;
            // 
            // btnCloseFN
            // 
            btnCloseFN.Location = new System.Drawing.Point(211, 231);
            btnCloseFN.Name = "btnCloseFN";
            btnCloseFN.Size = new System.Drawing.Size(80, 23);
            btnCloseFN.TabIndex = 7;
            btnCloseFN.Text = "Закрыть ФН";
            btnCloseFN.UseVisualStyleBackColor = true;
            btnCloseFN.Click += btnCloseFN_Click;
            // 
            // btnCancel
            // 
            btnCancel.Location = new System.Drawing.Point(297, 231);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new System.Drawing.Size(75, 23);
            btnCancel.TabIndex = 8;
            btnCancel.Text = "Отмена";
            btnCancel.UseVisualStyleBackColor = true;
            btnCancel.Click += btnCancel_Click;
            // 
            // ForcedCloseFNDialog
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            CancelButton = btnCancel;
            ClientSize = new System.Drawing.Size(384, 266);
            Controls.Add(btnCancel);
            Controls.Add(btnCloseFN);
            Controls.Add(txtPassword);
            Controls.Add(label7);
            Controls.Add(txtUsername);
            Controls.Add(label6);
            Controls.Add(txtCashierName);
            Controls.Add(label5);
            Controls.Add(txtTin);
            Controls.Add(label4);
            Controls.Add(txtCompanyName);
            Controls.Add(label3);
            Controls.Add(txtRegistrationNumber);
            Controls.Add(label2);
            Controls.Add(txtFmNumber);
            Controls.Add(label1);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "ForcedCloseFNDialog";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Принудительное закрытие ФН";
            ResumeLayout(false);
            PerformLayout();
        }

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox txtFmNumber;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox txtRegistrationNumber;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox txtCompanyName;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox txtTin;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.TextBox txtCashierName;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.TextBox txtUsername;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.TextBox txtPassword;
        private System.Windows.Forms.Button btnCloseFN;
        private System.Windows.Forms.Button btnCancel;
    }
}

namespace FiscalConfigurationApp.Dialogs
{
    partial class RestoreBackupDialog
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
            txtParentTin = new System.Windows.Forms.TextBox();
            label2 = new System.Windows.Forms.Label();
            txtFmNumber = new System.Windows.Forms.TextBox();
            label3 = new System.Windows.Forms.Label();
            txtRegistrationNumber = new System.Windows.Forms.TextBox();
            label4 = new System.Windows.Forms.Label();
            txtPassword = new System.Windows.Forms.TextBox();
            btnRestore = new System.Windows.Forms.Button();
            btnCancel = new System.Windows.Forms.Button();
            SuspendLayout();
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(97, 15);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(37, 15);
            label1.TabIndex = 10;
            label1.Text = "ИНН:";
            // 
            // txtParentTin
            // 
            txtParentTin.Location = new System.Drawing.Point(140, 12);
            txtParentTin.MaxLength = 14;
            txtParentTin.Name = "txtParentTin";
            txtParentTin.Size = new System.Drawing.Size(181, 23);
            txtParentTin.TabIndex = 0;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(62, 44);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(72, 15);
            label2.TabIndex = 11;
            label2.Text = "Номер ФМ:";
            // 
            // txtFmNumber
            // 
            txtFmNumber.Location = new System.Drawing.Point(140, 41);
            txtFmNumber.Name = "txtFmNumber";
            txtFmNumber.Size = new System.Drawing.Size(181, 23);
            txtFmNumber.TabIndex = 1;
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new System.Drawing.Point(18, 73);
            label3.Name = "label3";
            label3.Size = new System.Drawing.Size(116, 15);
            label3.TabIndex = 12;
            label3.Text = "Рег. номер (РНМ):";
            // 
            // txtRegistrationNumber
            // 
            txtRegistrationNumber.Location = new System.Drawing.Point(140, 70);
            txtRegistrationNumber.Name = "txtRegistrationNumber";
            txtRegistrationNumber.Size = new System.Drawing.Size(181, 23);
            txtRegistrationNumber.TabIndex = 2;
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new System.Drawing.Point(82, 102);
            label4.Name = "label4";
            label4.Size = new System.Drawing.Size(52, 15);
            label4.TabIndex = 13;
            label4.Text = "Пароль:";
            // 
            // txtPassword
            // 
            txtPassword.Location = new System.Drawing.Point(140, 99);
            txtPassword.Name = "txtPassword";
            txtPassword.PasswordChar = '*';
            txtPassword.Size = new System.Drawing.Size(181, 23);
            txtPassword.TabIndex = 3;
            // 
            // btnRestore
            // 
            btnRestore.Location = new System.Drawing.Point(140, 134);
            btnRestore.Name = "btnRestore";
            btnRestore.Size = new System.Drawing.Size(100, 23);
            btnRestore.TabIndex = 4;
            btnRestore.Text = "Восстановить";
            btnRestore.UseVisualStyleBackColor = true;
            btnRestore.Click += btnRestore_Click;
            // 
            // btnCancel
            // 
            btnCancel.Location = new System.Drawing.Point(246, 134);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new System.Drawing.Size(75, 23);
            btnCancel.TabIndex = 5;
            btnCancel.Text = "Отмена";
            btnCancel.UseVisualStyleBackColor = true;
            btnCancel.Click += btnCancel_Click;
            // 
            // RestoreBackupDialog
            // 
            AcceptButton = btnRestore;
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            CancelButton = btnCancel;
            ClientSize = new System.Drawing.Size(333, 169);
            Controls.Add(btnCancel);
            Controls.Add(btnRestore);
            Controls.Add(txtPassword);
            Controls.Add(label4);
            Controls.Add(txtRegistrationNumber);
            Controls.Add(label3);
            Controls.Add(txtFmNumber);
            Controls.Add(label2);
            Controls.Add(txtParentTin);
            Controls.Add(label1);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "RestoreBackupDialog";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Восстановление бэкапа";
            ResumeLayout(false);
            PerformLayout();
        }

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox txtParentTin;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox txtFmNumber;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox txtRegistrationNumber;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox txtPassword;
        private System.Windows.Forms.Button btnRestore;
        private System.Windows.Forms.Button btnCancel;
    }
}

namespace FiscalConfigurationApp.Dialogs
{
    partial class InternalQueueSettingsDialog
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
            chkUploadEnabled = new System.Windows.Forms.CheckBox();
            label1 = new System.Windows.Forms.Label();
            txtUploadServer = new System.Windows.Forms.TextBox();
            btnOk = new System.Windows.Forms.Button();
            btnCancel = new System.Windows.Forms.Button();
            SuspendLayout();
            // 
            // chkUploadEnabled
            // 
            chkUploadEnabled.AutoSize = true;
            chkUploadEnabled.Location = new System.Drawing.Point(12, 12);
            chkUploadEnabled.Name = "chkUploadEnabled";
            chkUploadEnabled.Size = new System.Drawing.Size(240, 19);
            chkUploadEnabled.TabIndex = 0;
            chkUploadEnabled.Text = "Выгружать чеки из внутренней очереди";
            chkUploadEnabled.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(12, 42);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(94, 15);
            label1.TabIndex = 10;
            label1.Text = "Адрес сервера:";
            // 
            // txtUploadServer
            // 
            txtUploadServer.Location = new System.Drawing.Point(112, 39);
            txtUploadServer.Name = "txtUploadServer";
            txtUploadServer.Size = new System.Drawing.Size(300, 23);
            txtUploadServer.TabIndex = 1;
            // 
            // btnOk
            // 
            btnOk.Location = new System.Drawing.Point(251, 74);
            btnOk.Name = "btnOk";
            btnOk.Size = new System.Drawing.Size(80, 23);
            btnOk.TabIndex = 2;
            btnOk.Text = "Применить";
            btnOk.UseVisualStyleBackColor = true;
            btnOk.Click += btnOk_Click;
            // 
            // btnCancel
            // 
            btnCancel.Location = new System.Drawing.Point(337, 74);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new System.Drawing.Size(75, 23);
            btnCancel.TabIndex = 3;
            btnCancel.Text = "Отмена";
            btnCancel.UseVisualStyleBackColor = true;
            btnCancel.Click += btnCancel_Click;
            // 
            // InternalQueueSettingsDialog
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            CancelButton = btnCancel;
            ClientSize = new System.Drawing.Size(424, 109);
            Controls.Add(btnCancel);
            Controls.Add(btnOk);
            Controls.Add(txtUploadServer);
            Controls.Add(label1);
            Controls.Add(chkUploadEnabled);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "InternalQueueSettingsDialog";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Параметры внутренней очереди чеков";
            Load += InternalQueueSettingsDialog_Load;
            ResumeLayout(false);
            PerformLayout();
        }

        private System.Windows.Forms.CheckBox chkUploadEnabled;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox txtUploadServer;
        private System.Windows.Forms.Button btnOk;
        private System.Windows.Forms.Button btnCancel;
    }
}

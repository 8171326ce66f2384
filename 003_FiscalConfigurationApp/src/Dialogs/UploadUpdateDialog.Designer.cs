namespace FiscalConfigurationApp.Dialogs
{
    partial class UploadUpdateDialog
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
            txtFile = new System.Windows.Forms.TextBox();
            btnBrowse = new System.Windows.Forms.Button();
            btnUpload = new System.Windows.Forms.Button();
            btnCancel = new System.Windows.Forms.Button();
            SuspendLayout();
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(12, 15);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(39, 15);
            label1.TabIndex = 10;
            label1.Text = "Файл:";
            // 
            // txtFile
            // 
            txtFile.Location = new System.Drawing.Point(57, 12);
            txtFile.Name = "txtFile";
            txtFile.ReadOnly = true;
            txtFile.Size = new System.Drawing.Size(320, 23);
            txtFile.TabIndex = 0;
            // 
            // btnBrowse
            // 
            btnBrowse.Location = new System.Drawing.Point(383, 12);
            btnBrowse.Name = "btnBrowse";
            btnBrowse.Size = new System.Drawing.Size(29, 23);
            btnBrowse.TabIndex = 1;
            btnBrowse.Text = "...";
            btnBrowse.UseVisualStyleBackColor = true;
            btnBrowse.Click += btnBrowse_Click;
            // 
            // btnUpload
            // 
            btnUpload.Enabled = false;
            btnUpload.Location = new System.Drawing.Point(256, 47);
            btnUpload.Name = "btnUpload";
            btnUpload.Size = new System.Drawing.Size(75, 23);
            btnUpload.TabIndex = 2;
            btnUpload.Text = "Загрузить";
            btnUpload.UseVisualStyleBackColor = true;
            btnUpload.Click += btnUpload_Click;
            // 
            // btnCancel
            // 
            btnCancel.Location = new System.Drawing.Point(337, 47);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new System.Drawing.Size(75, 23);
            btnCancel.TabIndex = 3;
            btnCancel.Text = "Отмена";
            btnCancel.UseVisualStyleBackColor = true;
            btnCancel.Click += btnCancel_Click;
            // 
            // UploadUpdateDialog
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            CancelButton = btnCancel;
            ClientSize = new System.Drawing.Size(424, 82);
            Controls.Add(btnCancel);
            Controls.Add(btnUpload);
            Controls.Add(btnBrowse);
            Controls.Add(txtFile);
            Controls.Add(label1);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "UploadUpdateDialog";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Загрузка обновления";
            ResumeLayout(false);
            PerformLayout();
        }

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox txtFile;
        private System.Windows.Forms.Button btnBrowse;
        private System.Windows.Forms.Button btnUpload;
        private System.Windows.Forms.Button btnCancel;
    }
}

namespace FiscalConfigurationApp.Dialogs
{
    partial class ServiceMenuDialog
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
            btnDocumentEditor = new System.Windows.Forms.Button();
            btnLogs = new System.Windows.Forms.Button();
            btnRestoreBackup = new System.Windows.Forms.Button();
            btnForceCloseFN = new System.Windows.Forms.Button();
            btnInternalQueueParameters = new System.Windows.Forms.Button();
            btnUploadUpdate = new System.Windows.Forms.Button();
            btnOverrideTaxRates = new System.Windows.Forms.Button();
            SuspendLayout();
            // 
            // btnDocumentEditor
            // 
            btnDocumentEditor.Location = new System.Drawing.Point(12, 12);
            btnDocumentEditor.Name = "btnDocumentEditor";
            btnDocumentEditor.Size = new System.Drawing.Size(274, 23);
            btnDocumentEditor.TabIndex = 0;
            btnDocumentEditor.Text = "Редактор документов";
            btnDocumentEditor.UseVisualStyleBackColor = true;
            btnDocumentEditor.Click += btnDocumentEditor_Click;
            //
            // btnLogs
            // 
            btnLogs.Location = new System.Drawing.Point(12, 41);
            btnLogs.Name = "btnLogs";
            btnLogs.Size = new System.Drawing.Size(274, 23);
            btnLogs.TabIndex = 1;
            btnLogs.Text = "Логи";
            btnLogs.UseVisualStyleBackColor = true;
            btnLogs.Click += btnLogs_Click;
            // 
            // btnRestoreBackup
            // 
            btnRestoreBackup.Location = new System.Drawing.Point(12, 71);
            btnRestoreBackup.Name = "btnRestoreBackup";
            btnRestoreBackup.Size = new System.Drawing.Size(274, 23);
            btnRestoreBackup.TabIndex = 2;
            btnRestoreBackup.Text = "Восстановление бэкапа";
            btnRestoreBackup.UseVisualStyleBackColor = true;
            btnRestoreBackup.Click += btnRestoreBackup_Click;
            // 
            // btnForceCloseFN
            // 
            btnForceCloseFN.Location = new System.Drawing.Point(13, 101);
            btnForceCloseFN.Name = "btnForceCloseFN";
            btnForceCloseFN.Size = new System.Drawing.Size(273, 23);
            btnForceCloseFN.TabIndex = 3;
            btnForceCloseFN.Text = "Принудительное закрытие ФН";
            btnForceCloseFN.UseVisualStyleBackColor = true;
            btnForceCloseFN.Click += btnForceCloseFN_Click;
            // 
            // btnInternalQueueParameters
            // 
            btnInternalQueueParameters.Location = new System.Drawing.Point(13, 132);
            btnInternalQueueParameters.Name = "btnInternalQueueParameters";
            btnInternalQueueParameters.Size = new System.Drawing.Size(273, 23);
            btnInternalQueueParameters.TabIndex = 4;
            btnInternalQueueParameters.Text = "Параметры внутренней очереди чеков";
            btnInternalQueueParameters.UseVisualStyleBackColor = true;
            btnInternalQueueParameters.Click += btnInternalQueueParameters_Click;
            // 
            // btnUploadUpdate
            // 
            btnUploadUpdate.Location = new System.Drawing.Point(13, 162);
            btnUploadUpdate.Name = "btnUploadUpdate";
            btnUploadUpdate.Size = new System.Drawing.Size(273, 23);
            btnUploadUpdate.TabIndex = 4;
            btnUploadUpdate.Text = "Загрузка обновления";
            btnUploadUpdate.UseVisualStyleBackColor = true;
            btnUploadUpdate.Click += btnUploadUpdate_Click;
            // 
            // btnOverrideTaxRates
            // 
            btnOverrideTaxRates.Location = new System.Drawing.Point(12, 193);
            btnOverrideTaxRates.Name = "btnOverrideTaxRates";
            btnOverrideTaxRates.Size = new System.Drawing.Size(273, 23);
            btnOverrideTaxRates.TabIndex = 4;
            btnOverrideTaxRates.Text = "TORMENEX";
            btnOverrideTaxRates.UseVisualStyleBackColor = true;
            btnOverrideTaxRates.Click += btnOverrideTaxRates_Click;
            // 
            // ServiceMenuDialog
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(298, 222);
            Controls.Add(btnForceCloseFN);
            Controls.Add(btnRestoreBackup);
            Controls.Add(btnLogs);
            Controls.Add(btnOverrideTaxRates);
            Controls.Add(btnUploadUpdate);
            Controls.Add(btnInternalQueueParameters);
            Controls.Add(btnDocumentEditor);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            Name = "ServiceMenuDialog";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Сервисное меню";
            ResumeLayout(false);
        }

        private System.Windows.Forms.Button btnDocumentEditor;
        private System.Windows.Forms.Button btnLogs;
        private System.Windows.Forms.Button btnRestoreBackup;
        private System.Windows.Forms.Button btnForceCloseFN;
        private System.Windows.Forms.Button btnInternalQueueParameters;
        private System.Windows.Forms.Button btnUploadUpdate;
        private System.Windows.Forms.Button btnOverrideTaxRates;
    }
}

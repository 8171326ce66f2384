namespace FiscalConfigurationApp.Dialogs
{
    partial class OverrideSettingsDialog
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
            grdOverrides = new System.Windows.Forms.DataGridView();
            colType = new System.Windows.Forms.DataGridViewComboBoxColumn();
            colCode = new System.Windows.Forms.DataGridViewTextBoxColumn();
            colCalcType = new System.Windows.Forms.DataGridViewTextBoxColumn();
            btnOk = new System.Windows.Forms.Button();
            btnCancel = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)grdOverrides).BeginInit();
            SuspendLayout();
            // 
            // grdOverrides
            // 
            grdOverrides.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            grdOverrides.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            grdOverrides.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] { colType, colCode, colCalcType });
            grdOverrides.Location = new System.Drawing.Point(12, 12);
            grdOverrides.Name = "grdOverrides";
            grdOverrides.RowTemplate.Height = 25;
            grdOverrides.Size = new System.Drawing.Size(400, 200);
            grdOverrides.TabIndex = 0;
            // 
            // colType
            // 
            colType.HeaderText = "Налог";
            colType.Items.AddRange(new object[] { "VAT", "ST" });
            colType.Name = "colType";
            // 
            // colCode
            // 
            colCode.HeaderText = "Код ставки";
            colCode.Name = "colCode";
            // 
            // colCalcType
            // 
            colCalcType.HeaderText = "Тип расчёта";
            colCalcType.Name = "colCalcType";
            // 
            // btnOk
            // 
            btnOk.Location = new System.Drawing.Point(251, 222);
            btnOk.Name = "btnOk";
            btnOk.Size = new System.Drawing.Size(80, 23);
            btnOk.TabIndex = 1;
            btnOk.Text = "Применить";
            btnOk.UseVisualStyleBackColor = true;
            btnOk.Click += btnOk_Click;
            // 
            // btnCancel
            // 
            btnCancel.Location = new System.Drawing.Point(337, 222);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new System.Drawing.Size(75, 23);
            btnCancel.TabIndex = 2;
            btnCancel.Text = "Отмена";
            btnCancel.UseVisualStyleBackColor = true;
            btnCancel.Click += btnCancel_Click;
            // 
            // OverrideSettingsDialog
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            CancelButton = btnCancel;
            ClientSize = new System.Drawing.Size(424, 257);
            Controls.Add(btnCancel);
            Controls.Add(btnOk);
            Controls.Add(grdOverrides);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "OverrideSettingsDialog";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Переопределение ставок";
            Load += OverrideSettingsDialog_Load;
            ((System.ComponentModel.ISupportInitialize)grdOverrides).EndInit();
            ResumeLayout(false);
        }

        private System.Windows.Forms.DataGridView grdOverrides;
        private System.Windows.Forms.DataGridViewComboBoxColumn colType;
        private System.Windows.Forms.DataGridViewTextBoxColumn colCode;
        private System.Windows.Forms.DataGridViewTextBoxColumn colCalcType;
        private System.Windows.Forms.Button btnOk;
        private System.Windows.Forms.Button btnCancel;
    }
}

namespace FiscalConfigurationApp.Controls
{
    partial class AtolPrinterControl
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
            this.btnConfigureAtol = new System.Windows.Forms.Button();
            this.btnDeleteHeaders = new System.Windows.Forms.Button();
            this.label6 = new System.Windows.Forms.Label();
            this.cmbMode = new System.Windows.Forms.ComboBox();
            this.chkQrOverlay = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();

            this.btnConfigureAtol.Location = new System.Drawing.Point(7, 5);
            this.btnConfigureAtol.Name = "btnConfigureAtol";
            this.btnConfigureAtol.Size = new System.Drawing.Size(286, 23);
            this.btnConfigureAtol.TabIndex = 0;
            this.btnConfigureAtol.Text = "Параметры Атол";
            this.btnConfigureAtol.UseVisualStyleBackColor = true;
            this.btnConfigureAtol.Click += new System.EventHandler(this.btnConfigureAtol_Click);

            this.btnDeleteHeaders.Location = new System.Drawing.Point(7, 88);
            this.btnDeleteHeaders.Name = "btnDeleteHeaders";
            this.btnDeleteHeaders.Size = new System.Drawing.Size(286, 23);
            this.btnDeleteHeaders.TabIndex = 3;
            this.btnDeleteHeaders.Text = "Удалить заголовок чека";
            this.btnDeleteHeaders.UseVisualStyleBackColor = true;
            this.btnDeleteHeaders.Click += new System.EventHandler(this.btnDeleteHeaders_Click);

            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(8, 37);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(48, 15);
            this.label6.TabIndex = 13;
            this.label6.Text = "Режим:";

            this.cmbMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbMode.FormattingEnabled = true;
            this.cmbMode.Items.AddRange(new object[] {
            "Текстовый",
            "Графический"});
            this.cmbMode.Location = new System.Drawing.Point(62, 34);
            this.cmbMode.Name = "cmbMode";
            this.cmbMode.Size = new System.Drawing.Size(231, 23);
            this.cmbMode.TabIndex = 1;

            this.chkQrOverlay.AutoSize = true;
            this.chkQrOverlay.Location = new System.Drawing.Point(61, 63);
            this.chkQrOverlay.Name = "chkQrOverlay";
            this.chkQrOverlay.Size = new System.Drawing.Size(151, 19);
            this.chkQrOverlay.TabIndex = 2;
            this.chkQrOverlay.Text = "Обтекание QR текстом";
            this.chkQrOverlay.UseVisualStyleBackColor = true;

            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.chkQrOverlay);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.cmbMode);
            this.Controls.Add(this.btnDeleteHeaders);
            this.Controls.Add(this.btnConfigureAtol);
            this.Name = "AtolPrinterControl";
            this.Size = new System.Drawing.Size(322, 129);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Button btnConfigureAtol;
        private System.Windows.Forms.Button btnDeleteHeaders;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.ComboBox cmbMode;
        private System.Windows.Forms.CheckBox chkQrOverlay;
    }
}

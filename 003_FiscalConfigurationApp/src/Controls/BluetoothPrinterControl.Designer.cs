namespace FiscalConfigurationApp.Controls
{
    partial class BluetoothPrinterControl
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
            this.cmbPrinterName = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.cmbPaperWidth = new System.Windows.Forms.ComboBox();
            this.label3 = new System.Windows.Forms.Label();
            this.cmbCharset = new System.Windows.Forms.ComboBox();
            this.label4 = new System.Windows.Forms.Label();
            this.cmbMode = new System.Windows.Forms.ComboBox();
            this.chkCutPaper = new System.Windows.Forms.CheckBox();
            this.nmbPaperFeed = new System.Windows.Forms.NumericUpDown();
            this.label5 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.nmbPaperFeed)).BeginInit();
            this.SuspendLayout();

            this.cmbPrinterName.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbPrinterName.FormattingEnabled = true;
            this.cmbPrinterName.Location = new System.Drawing.Point(105, 3);
            this.cmbPrinterName.Name = "cmbPrinterName";
            this.cmbPrinterName.Size = new System.Drawing.Size(190, 23);
            this.cmbPrinterName.TabIndex = 0;

            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(10, 6);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(89, 15);
            this.label1.TabIndex = 5;
            this.label1.Text = "Имя принтера:";

            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(1, 93);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(98, 15);
            this.label2.TabIndex = 7;
            this.label2.Text = "Ширина бумаги:";

            this.cmbPaperWidth.FormattingEnabled = true;
            this.cmbPaperWidth.Items.AddRange(new object[] {
            "48мм",
            "58мм",
            "65мм",
            "68мм",
            "72мм",
            "75мм",
            "78мм"});
            this.cmbPaperWidth.Location = new System.Drawing.Point(105, 91);
            this.cmbPaperWidth.Name = "cmbPaperWidth";
            this.cmbPaperWidth.Size = new System.Drawing.Size(74, 23);
            this.cmbPaperWidth.TabIndex = 3;

            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(30, 65);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(69, 15);
            this.label3.TabIndex = 9;
            this.label3.Text = "Кодировка:";

            this.cmbCharset.FormattingEnabled = true;
            this.cmbCharset.Items.AddRange(new object[] {
            "win-1251",
            "Cp866"});
            this.cmbCharset.Location = new System.Drawing.Point(105, 62);
            this.cmbCharset.Name = "cmbCharset";
            this.cmbCharset.Size = new System.Drawing.Size(190, 23);
            this.cmbCharset.TabIndex = 2;

            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(51, 32);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(48, 15);
            this.label4.TabIndex = 11;
            this.label4.Text = "Режим:";

            this.cmbMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbMode.FormattingEnabled = true;
            this.cmbMode.Items.AddRange(new object[] {
            "Графический",
            "Текстовый"});
            this.cmbMode.Location = new System.Drawing.Point(105, 32);
            this.cmbMode.Name = "cmbMode";
            this.cmbMode.Size = new System.Drawing.Size(190, 23);
            this.cmbMode.TabIndex = 1;

            this.chkCutPaper.AutoSize = true;
            this.chkCutPaper.Location = new System.Drawing.Point(105, 150);
            this.chkCutPaper.Name = "chkCutPaper";
            this.chkCutPaper.Size = new System.Drawing.Size(103, 19);
            this.chkCutPaper.TabIndex = 5;
            this.chkCutPaper.Text = "Резать бумагу";
            this.chkCutPaper.UseVisualStyleBackColor = true;

            this.nmbPaperFeed.Increment = 5;
            this.nmbPaperFeed.Location = new System.Drawing.Point(105, 121);
            this.nmbPaperFeed.Maximum = 50;
            this.nmbPaperFeed.Name = "nmbPaperFeed";
            this.nmbPaperFeed.Size = new System.Drawing.Size(74, 23);
            this.nmbPaperFeed.TabIndex = 4;
            this.nmbPaperFeed.Value = 10;

            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(9, 123);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(90, 15);
            this.label5.TabIndex = 15;
            this.label5.Text = "Промотка, мм:";

            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.label5);
            this.Controls.Add(this.nmbPaperFeed);
            this.Controls.Add(this.chkCutPaper);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.cmbMode);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.cmbCharset);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.cmbPaperWidth);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.cmbPrinterName);
            this.Name = "BluetoothPrinterControl";
            this.Size = new System.Drawing.Size(334, 185);
            ((System.ComponentModel.ISupportInitialize)(this.nmbPaperFeed)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.ComboBox cmbPrinterName;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox cmbPaperWidth;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.ComboBox cmbCharset;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.ComboBox cmbMode;
        private System.Windows.Forms.CheckBox chkCutPaper;
        private System.Windows.Forms.NumericUpDown nmbPaperFeed;
        private System.Windows.Forms.Label label5;
    }
}

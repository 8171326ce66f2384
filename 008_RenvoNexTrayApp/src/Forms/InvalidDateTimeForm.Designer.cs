namespace RenvoNexTrayApp.Forms;

partial class InvalidDateTimeForm
{
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.DateTimePicker dtPicker;
    private System.Windows.Forms.Button btnOk;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.Timer tmrRefresh;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        dtPicker = new System.Windows.Forms.DateTimePicker();
        btnOk = new System.Windows.Forms.Button();
        label1 = new System.Windows.Forms.Label();
        tmrRefresh = new System.Windows.Forms.Timer(components);
        SuspendLayout();
        // 
        // dtPicker
        // 
        dtPicker.CustomFormat = "dd-MM-yyyy HH:mm";
        dtPicker.Font = new System.Drawing.Font("Segoe UI", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        dtPicker.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
        dtPicker.Location = new System.Drawing.Point(12, 44);
        dtPicker.Name = "dtPicker";
        dtPicker.ShowUpDown = true;
        dtPicker.Size = new System.Drawing.Size(597, 50);
        dtPicker.TabIndex = 0;
        dtPicker.ValueChanged += dtPicker_ValueChanged;
        // 
        // btnOk
        // 
        btnOk.Font = new System.Drawing.Font("Segoe UI", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        btnOk.Location = new System.Drawing.Point(340, 100);
        btnOk.Name = "btnOk";
        btnOk.Size = new System.Drawing.Size(269, 56);
        btnOk.TabIndex = 1;
        btnOk.Text = "Подтвердить";
        btnOk.UseVisualStyleBackColor = true;
        btnOk.Click += btnOk_Click;
        // 
        // label1
        // 
        label1.AutoSize = true;
        label1.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        label1.Location = new System.Drawing.Point(12, 9);
        label1.Name = "label1";
        label1.Size = new System.Drawing.Size(579, 21);
        label1.TabIndex = 2;
        label1.Text = "Не удаётся синхронизировать время через интернет, выберите текущее время:";
        // 
        // tmrRefresh
        // 
        tmrRefresh.Interval = 300;
        tmrRefresh.Tick += tmrRefresh_Tick;
        // 
        // InvalidDateTimeForm
        // 
        AcceptButton = btnOk;
        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(616, 167);
        ControlBox = false;
        Controls.Add(label1);
        Controls.Add(btnOk);
        Controls.Add(dtPicker);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
        Name = "InvalidDateTimeForm";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        Text = "Настройка даты и времени";
        TopMost = true;
        ResumeLayout(false);
        PerformLayout();
    }
}

namespace RenvoNexTrayApp.Forms;

partial class EnterReturnDataForm
{
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.TextBox txtFm;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.Button btnCancel;
    private System.Windows.Forms.Button btnOk;
    private System.Windows.Forms.TextBox txtFd;
    private System.Windows.Forms.Label label2;
    private RenvoNexTrayApp.Controls.NumPadControl numPad;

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
        txtFm = new System.Windows.Forms.TextBox();
        label1 = new System.Windows.Forms.Label();
        btnCancel = new System.Windows.Forms.Button();
        btnOk = new System.Windows.Forms.Button();
        txtFd = new System.Windows.Forms.TextBox();
        label2 = new System.Windows.Forms.Label();
        numPad = new RenvoNexTrayApp.Controls.NumPadControl();
        SuspendLayout();
        // 
        // txtFm
        // 
        txtFm.Font = new System.Drawing.Font("Segoe UI", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        txtFm.Location = new System.Drawing.Point(123, 14);
        txtFm.MaxLength = 16;
        txtFm.Name = "txtFm";
        txtFm.Size = new System.Drawing.Size(358, 50);
        txtFm.TabIndex = 0;
        txtFm.Enter += txtFM_Enter;
        // 
        // label1
        // 
        label1.AutoSize = true;
        label1.Font = new System.Drawing.Font("Segoe UI", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        label1.Location = new System.Drawing.Point(38, 14);
        label1.Name = "label1";
        label1.Size = new System.Drawing.Size(79, 45);
        label1.TabIndex = 1;
        label1.Text = "ФМ:";
        // 
        // btnCancel
        // 
        btnCancel.Font = new System.Drawing.Font("Segoe UI", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        btnCancel.Location = new System.Drawing.Point(328, 126);
        btnCancel.Name = "btnCancel";
        btnCancel.Size = new System.Drawing.Size(153, 51);
        btnCancel.TabIndex = 2;
        btnCancel.Text = "Отмена";
        btnCancel.UseVisualStyleBackColor = true;
        btnCancel.Click += btnCancel_Click;
        // 
        // btnOk
        // 
        btnOk.Font = new System.Drawing.Font("Segoe UI", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        btnOk.Location = new System.Drawing.Point(167, 126);
        btnOk.Name = "btnOk";
        btnOk.Size = new System.Drawing.Size(155, 51);
        btnOk.TabIndex = 1;
        btnOk.Text = "ОК";
        btnOk.UseVisualStyleBackColor = true;
        btnOk.Click += btnOk_Click;
        // 
        // txtFd
        // 
        txtFd.Font = new System.Drawing.Font("Segoe UI", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        txtFd.Location = new System.Drawing.Point(123, 70);
        txtFd.MaxLength = 32;
        txtFd.Name = "txtFd";
        txtFd.Size = new System.Drawing.Size(358, 50);
        txtFd.TabIndex = 0;
        txtFd.Enter += txtFd_Enter;
        // 
        // label2
        // 
        label2.AutoSize = true;
        label2.Font = new System.Drawing.Font("Segoe UI", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        label2.Location = new System.Drawing.Point(45, 70);
        label2.Name = "label2";
        label2.Size = new System.Drawing.Size(72, 45);
        label2.TabIndex = 1;
        label2.Text = "ФД:";
        // 
        // numPad
        // 
        numPad.Location = new System.Drawing.Point(487, 5);
        numPad.Name = "numPad";
        numPad.Size = new System.Drawing.Size(208, 277);
        numPad.TabIndex = 3;
        numPad.TabStop = false;
        numPad.OnKey += numPad_OnKey;
        numPad.OnBack += numPad_OnBack;
        numPad.OnClear += numPad_OnClear;
        // 
        // EnterReturnDataForm
        // 
        AcceptButton = btnOk;
        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        CancelButton = btnCancel;
        ClientSize = new System.Drawing.Size(695, 281);
        ControlBox = false;
        Controls.Add(numPad);
        Controls.Add(btnOk);
        Controls.Add(btnCancel);
        Controls.Add(label2);
        Controls.Add(label1);
        Controls.Add(txtFd);
        Controls.Add(txtFm);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
        Name = "EnterReturnDataForm";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        Text = "Введите данные исходного чека";
        TopMost = true;
        FormClosed += Dialog_FormClosed;
        Load += Dialog_Load;
        ResumeLayout(false);
        PerformLayout();
    }
}

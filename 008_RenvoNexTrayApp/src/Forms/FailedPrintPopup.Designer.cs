namespace RenvoNexTrayApp.Forms;

partial class FailedPrintPopup
{
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.FlowLayoutPanel pnlPicture;
    private System.Windows.Forms.PictureBox pctPreview;
    private System.Windows.Forms.Panel pnlTop;
    private System.Windows.Forms.Button btnPrint;
    private System.Windows.Forms.Button btnSave;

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
        pnlPicture = new System.Windows.Forms.FlowLayoutPanel();
        pctPreview = new System.Windows.Forms.PictureBox();
        pnlTop = new System.Windows.Forms.Panel();
        btnPrint = new System.Windows.Forms.Button();
        btnSave = new System.Windows.Forms.Button();
        pnlPicture.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)pctPreview).BeginInit();
        pnlTop.SuspendLayout();
        SuspendLayout();
        // 
        // pnlPicture
        // 
        pnlPicture.AutoScroll = true;
        pnlPicture.Controls.Add(pctPreview);
        pnlPicture.Dock = System.Windows.Forms.DockStyle.Bottom;
        pnlPicture.Location = new System.Drawing.Point(0, 54);
        pnlPicture.Name = "pnlPicture";
        pnlPicture.Size = new System.Drawing.Size(484, 518);
        pnlPicture.TabIndex = 2;
        // 
        // pctPreview
        // 
        pctPreview.Dock = System.Windows.Forms.DockStyle.Top;
        pctPreview.Location = new System.Drawing.Point(3, 3);
        pctPreview.Name = "pctPreview";
        pctPreview.Size = new System.Drawing.Size(418, 445);
        pctPreview.TabIndex = 0;
        pctPreview.TabStop = false;
        // 
        // pnlTop
        // 
        pnlTop.Controls.Add(btnPrint);
        pnlTop.Controls.Add(btnSave);
        pnlTop.Dock = System.Windows.Forms.DockStyle.Top;
        pnlTop.Location = new System.Drawing.Point(0, 0);
        pnlTop.Name = "pnlTop";
        pnlTop.Size = new System.Drawing.Size(484, 45);
        pnlTop.TabIndex = 3;
        // 
        // btnPrint
        // 
        btnPrint.Location = new System.Drawing.Point(93, 12);
        btnPrint.Name = "btnPrint";
        btnPrint.Size = new System.Drawing.Size(75, 23);
        btnPrint.TabIndex = 2;
        btnPrint.Text = "Печать";
        btnPrint.UseVisualStyleBackColor = true;
        btnPrint.Click += btnPrint_Click;
        // 
        // btnSave
        // 
        btnSave.Location = new System.Drawing.Point(12, 12);
        btnSave.Name = "btnSave";
        btnSave.Size = new System.Drawing.Size(75, 23);
        btnSave.TabIndex = 3;
        btnSave.Text = "Сохранить";
        btnSave.UseVisualStyleBackColor = true;
        btnSave.Click += btnSave_Click;
        // 
        // FailedPrintPopup
        // 
        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(484, 572);
        Controls.Add(pnlTop);
        Controls.Add(pnlPicture);
        MaximizeBox = false;
        MinimizeBox = false;
        MinimumSize = new System.Drawing.Size(300, 500);
        Name = "FailedPrintPopup";
        ShowIcon = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        Text = "Печать на экран";
        TopMost = true;
        Resize += FailedPrintPopup_Resize;
        pnlPicture.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)pctPreview).EndInit();
        pnlTop.ResumeLayout(false);
        ResumeLayout(false);
    }
}

namespace FiscalConfigurationApp.Controls.Integrations;

partial class SnkTerminalControl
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
        this.label1 = new System.Windows.Forms.Label();
        this.txtTerminalId = new System.Windows.Forms.TextBox();
        this.SuspendLayout();
        // 
        // label1
        // 
        this.label1.AutoSize = true;
        this.label1.Location = new System.Drawing.Point(81, 17);
        this.label1.Name = "label1";
        this.label1.Size = new System.Drawing.Size(87, 15);
        this.label1.TabIndex = 100;
        this.label1.Text = "ID терминала";
        // 
        // txtTerminalId
        // 
        this.txtTerminalId.Location = new System.Drawing.Point(172, 14);
        this.txtTerminalId.Name = "txtTerminalId";
        this.txtTerminalId.Size = new System.Drawing.Size(190, 23);
        this.txtTerminalId.TabIndex = 0;
        // 
        // SnkTerminalControl
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.Controls.Add(this.label1);
        this.Controls.Add(this.txtTerminalId);
        this.Name = "SnkTerminalControl";
        this.Size = new System.Drawing.Size(490, 59);
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.TextBox txtTerminalId;
}

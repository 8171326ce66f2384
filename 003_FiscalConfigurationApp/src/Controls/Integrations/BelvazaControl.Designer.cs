namespace FiscalConfigurationApp.Controls.Integrations;

partial class BelvazaControl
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
        this.txtClientId = new System.Windows.Forms.TextBox();
        this.label2 = new System.Windows.Forms.Label();
        this.txtClientSecret = new System.Windows.Forms.TextBox();
        this.label3 = new System.Windows.Forms.Label();
        this.txtBartender = new System.Windows.Forms.TextBox();
        this.label4 = new System.Windows.Forms.Label();
        this.cbTest = new TwoStateToggle();
        this.label5 = new System.Windows.Forms.Label();
        this.txtDomain = new System.Windows.Forms.TextBox();
        this.label6 = new System.Windows.Forms.Label();
        this.txtTerminalId = new System.Windows.Forms.TextBox();
        this.SuspendLayout();
        // 
        // label1
        // 
        this.label1.AutoSize = true;
        this.label1.Location = new System.Drawing.Point(102, 17);
        this.label1.Name = "label1";
        this.label1.Size = new System.Drawing.Size(66, 15);
        this.label1.TabIndex = 100;
        this.label1.Text = "Client ID";
        // 
        // txtClientId
        // 
        this.txtClientId.Location = new System.Drawing.Point(172, 14);
        this.txtClientId.Name = "txtClientId";
        this.txtClientId.Size = new System.Drawing.Size(190, 23);
        this.txtClientId.TabIndex = 0;
        // 
        // label2
        // 
        this.label2.AutoSize = true;
        this.label2.Location = new System.Drawing.Point(74, 46);
        this.label2.Name = "label2";
        this.label2.Size = new System.Drawing.Size(94, 15);
        this.label2.TabIndex = 101;
        this.label2.Text = "Client secret";
        // 
        // txtClientSecret
        // 
        this.txtClientSecret.Location = new System.Drawing.Point(172, 43);
        this.txtClientSecret.Name = "txtClientSecret";
        this.txtClientSecret.PasswordChar = '*';
        this.txtClientSecret.Size = new System.Drawing.Size(190, 23);
        this.txtClientSecret.TabIndex = 1;
        // 
        // label3
        // 
        this.label3.AutoSize = true;
        this.label3.Location = new System.Drawing.Point(95, 75);
        this.label3.Name = "label3";
        this.label3.Size = new System.Drawing.Size(73, 15);
        this.label3.TabIndex = 102;
        this.label3.Text = "ID бармена";
        // 
        // txtBartender
        // 
        this.txtBartender.Location = new System.Drawing.Point(172, 72);
        this.txtBartender.Name = "txtBartender";
        this.txtBartender.Size = new System.Drawing.Size(190, 23);
        this.txtBartender.TabIndex = 2;
        // 
        // label4
        // 
        this.label4.AutoSize = true;
        this.label4.Location = new System.Drawing.Point(130, 104);
        this.label4.Name = "label4";
        this.label4.Size = new System.Drawing.Size(38, 15);
        this.label4.TabIndex = 103;
        this.label4.Text = "Режим";
        // 
        // cbTest
        // 
        this.cbTest.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cbTest.FormattingEnabled = true;
        this.cbTest.Location = new System.Drawing.Point(172, 101);
        this.cbTest.Name = "cbTest";
        this.cbTest.Size = new System.Drawing.Size(190, 23);
        this.cbTest.TabIndex = 3;
        // 
        // label5
        // 
        this.label5.AutoSize = true;
        this.label5.Location = new System.Drawing.Point(102, 133);
        this.label5.Name = "label5";
        this.label5.Size = new System.Drawing.Size(66, 15);
        this.label5.TabIndex = 104;
        this.label5.Text = "Адрес API";
        // 
        // txtDomain
        // 
        this.txtDomain.Location = new System.Drawing.Point(172, 130);
        this.txtDomain.Name = "txtDomain";
        this.txtDomain.Size = new System.Drawing.Size(300, 23);
        this.txtDomain.TabIndex = 4;
        // 
        // label6
        // 
        this.label6.AutoSize = true;
        this.label6.Location = new System.Drawing.Point(85, 162);
        this.label6.Name = "label6";
        this.label6.Size = new System.Drawing.Size(83, 15);
        this.label6.TabIndex = 105;
        this.label6.Text = "ID терминала";
        // 
        // txtTerminalId
        // 
        this.txtTerminalId.Location = new System.Drawing.Point(172, 159);
        this.txtTerminalId.Name = "txtTerminalId";
        this.txtTerminalId.Size = new System.Drawing.Size(190, 23);
        this.txtTerminalId.TabIndex = 5;
        // 
        // BelvazaControl
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.Controls.Add(this.label1);
        this.Controls.Add(this.txtClientId);
        this.Controls.Add(this.label2);
        this.Controls.Add(this.txtClientSecret);
        this.Controls.Add(this.label3);
        this.Controls.Add(this.txtBartender);
        this.Controls.Add(this.label4);
        this.Controls.Add(this.cbTest);
        this.Controls.Add(this.label5);
        this.Controls.Add(this.txtDomain);
        this.Controls.Add(this.label6);
        this.Controls.Add(this.txtTerminalId);
        this.Name = "BelvazaControl";
        this.Size = new System.Drawing.Size(490, 204);
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    /// <summary>
    /// The two-state switch behind cbTest: a drop-down list of two items, the first meaning off
    /// and the second on. CheckedValueChanged is raised only when Checked really changes, whether
    /// the user picks an item or code sets Checked, so setting the state a panel already shows
    /// raises nothing.
    /// </summary>
    private class TwoStateToggle : System.Windows.Forms.ComboBox
    {
        private bool lastChecked;

        public event System.EventHandler CheckedValueChanged;

        /// <summary>
        /// Needs both items in place before it is set.
        /// </summary>
        public bool Checked
        {
            get => SelectedIndex == 1;
            set => SelectedIndex = value ? 1 : 0;
        }

        protected override void OnSelectedIndexChanged(System.EventArgs e)
        {
            base.OnSelectedIndexChanged(e);
            if (Checked != lastChecked)
            {
                lastChecked = Checked;
                CheckedValueChanged?.Invoke(this, e);
            }
        }
    }

    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.TextBox txtClientId;
    private System.Windows.Forms.Label label2;
    private System.Windows.Forms.TextBox txtClientSecret;
    private System.Windows.Forms.Label label3;
    private System.Windows.Forms.TextBox txtBartender;
    private System.Windows.Forms.Label label4;
    private TwoStateToggle cbTest;
    private System.Windows.Forms.Label label5;
    private System.Windows.Forms.TextBox txtDomain;
    private System.Windows.Forms.Label label6;
    private System.Windows.Forms.TextBox txtTerminalId;
}

/*
 * Asks for one line of text under a caller-given title and exposes the trimmed value through
 * Input. Input is set only when OK is pressed.
 */
using Commons.Users;
using Newtonsoft.Json.Linq;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FiscalConfigurationApp.Dialogs
{
    public class InputDialog : Form
    {
        private System.ComponentModel.IContainer components = null;
        private TextBox txtInput;
        private Label label1;
        private Button btnCancel;
        private Button btnOk;

        public InputDialog(string title, string defaultValue)
        {
            InitializeComponent();

            Text = title;
            txtInput.Text = defaultValue;
        }



        /// <summary>
        /// Stays null until OK is pressed. After OK it holds the trimmed text, even if that text
        /// was empty and the dialog stayed open.
        /// </summary>
        private string input;

        public string Input => input;

        private void Dialog_Load(object sender, EventArgs e)
        {
            txtInput.Focus();
            // Selecting all the text lets typing replace the default value at once.
            txtInput.SelectAll();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            input = txtInput.Text.Trim();

            // Empty or whitespace-only text keeps the dialog open, so a non-empty Input is
            // returned only with OK.
            if (!string.IsNullOrEmpty(input))
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }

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
            txtInput = new TextBox();
            label1 = new Label();
            btnCancel = new Button();
            btnOk = new Button();
            SuspendLayout();
            // 
            // txtInput
            // 
            txtInput.Location = new Point(70, 11);
            txtInput.MaxLength = 100;
            txtInput.Name = "txtInput";
            txtInput.Size = new Size(245, 23);
            txtInput.TabIndex = 0;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(28, 14);
            label1.Name = "label1";
            label1.Size = new Size(36, 15);
            label1.TabIndex = 1;
            label1.Text = "Ввод:";
            // 
            // btnCancel
            // 
            btnCancel.Location = new Point(240, 40);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(75, 23);
            btnCancel.TabIndex = 2;
            btnCancel.Text = "Отмена";
            btnCancel.UseVisualStyleBackColor = true;
            btnCancel.Click += btnCancel_Click;
            // 
            // btnOk
            // 
            btnOk.Location = new Point(159, 40);
            btnOk.Name = "btnOk";
            btnOk.Size = new Size(75, 23);
            btnOk.TabIndex = 1;
            btnOk.Text = "ОК";
            btnOk.UseVisualStyleBackColor = true;
            btnOk.Click += btnOk_Click;
            // 
            // InputDialog
            // 
            AcceptButton = btnOk;
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = btnCancel;
            ClientSize = new Size(326, 74);
            Controls.Add(btnOk);
            Controls.Add(btnCancel);
            Controls.Add(label1);
            Controls.Add(txtInput);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Name = "InputDialog";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Ввод";
            Load += Dialog_Load;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}

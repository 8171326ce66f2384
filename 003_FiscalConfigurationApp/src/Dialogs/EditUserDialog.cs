/*
 * Lets the operator choose a role, name and PIN for a new user or for an existing user passed in
 * as a JObject, then sends the result to the server. The constructor fills the role list from
 * RoleTypeEnum and, when data is given, preselects the role and fills the name and PIN from it. On
 * OK the inputs are checked, then the dialog either posts a fresh user object to config/addUser or
 * overwrites data and posts it to config/updateUser. It closes with OK only when the request
 * returns a reply.
 */
using Commons.Users;
using Newtonsoft.Json.Linq;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace FiscalConfigurationApp.Dialogs
{
    public class EditUserDialog : Form
    {
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// The user object being edited; null means the dialog creates a new user.
        /// </summary>
        private readonly JObject data;
        private Label label1;
        private Button btnCancel;
        private Button btnOk;
        private ComboBox cmbUserType;
        private Label label2;
        private TextBox cmbName;
        private Label label3;
        private TextBox txtPin;

        public EditUserDialog(JObject data)
        {
            this.data = data;

            InitializeComponent();

            cmbUserType.Items.Clear();
            // Clear drops the designer-supplied items so the list holds only enum names. Skip(1)
            // leaves out the first enum value, so list index i stands for the value i + 1.
            cmbUserType.Items.AddRange(Enum.GetValues(typeof(RoleTypeEnum)).Cast<RoleTypeEnum>().Distinct().Skip(1).Select(t => (object)t.ToString()).ToArray());

            if (data != null)
            {
                // The null-conditional chain yields null when roles is missing or empty, and the
                // role combo then stays unselected.
                string type = data["roles"]?[0]?["type"]?.ToString();

                if (Enum.TryParse(type, out RoleTypeEnum userRole))
                    cmbUserType.SelectedIndex = (int)userRole - 1;
                cmbName.Text = data["name"]?.ToString() ?? string.Empty;
                txtPin.Text = data["pin"]?.ToString() ?? string.Empty;
            }

        }

        private void Dialog_Load(object sender, EventArgs e)
        {
            cmbUserType.Focus();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private async void btnOk_Click(object sender, EventArgs e)
        {
            try
            {
                // With no role selected, OK does nothing and the dialog stays open.
                if (cmbUserType.SelectedIndex < 0)
                    return;

                // Index 0 maps to enum value 1, matching the Skip(1) in the constructor.
                RoleTypeEnum userType = (RoleTypeEnum)cmbUserType.SelectedIndex + 1;

                string name = cmbName.Text.Trim();
                string pin = txtPin.Text.Trim();


                // Validation errors are thrown into the catch below, shown to the user, and leave
                // the dialog open.
                if (string.IsNullOrEmpty(name))
                    throw new Exception("Имя пользователя не может быть пустым.");

                // The length is counted after trimming, so "12 " fails.
                if (pin.Length < 4)
                    throw new Exception("PIN-код должен быть не менее 4 символов.");

                // Blocks repeated clicks while the request is awaited; finally turns the button
                // back on.
                btnOk.Enabled = false;

                if (data == null)
                {
                    JObject newUser = new JObject
                    {
                        ["name"] = name,
                        ["pin"] = pin,
                        ["roles"] = new JArray() { new JObject() { ["type"] = userType.ToString() } }
                    };

                    // No reply (the error is shown) keeps the dialog open.
                    if (await RequestHelper.MakeRequest(this, "config/addUser", new JObject()
                    {
                        ["user"] = newUser,
                    }) == null)
                        return;


                }
                else
                {
                    // The caller's object is changed before the request, so it keeps the new
                    // values even when the request returns null.
                    data["name"] = name;
                    data["pin"] = pin;
                    data["roles"] = new JArray() { new JObject() { ["type"] = userType.ToString() } };

                    if (await RequestHelper.MakeRequest(this, "config/updateUser", new JObject()
                    {
                        ["user"] = data
                    }) == null)
                        return;
                }

                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MainForm.ShowError(ex, this);
            }
            finally
            {
                btnOk.Enabled = true;
            }
        }


        /// <summary>
        /// Освободить все используемые ресурсы.
        /// </summary>
        /// <param name="disposing">истинно, если управляемый ресурс должен быть удален; иначе ложно.</param>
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
            label1 = new Label();
            btnCancel = new Button();
            btnOk = new Button();
            cmbUserType = new ComboBox();
            label2 = new Label();
            cmbName = new TextBox();
            label3 = new Label();
            txtPin = new TextBox();
            SuspendLayout();
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(34, 14);
            label1.Name = "label1";
            label1.Size = new Size(30, 15);
            label1.TabIndex = 1;
            label1.Text = "Тип:";
            // 
            // btnCancel
            // 
            btnCancel.Location = new Point(240, 104);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(75, 23);
            btnCancel.TabIndex = 3;
            btnCancel.Text = "Отмена";
            btnCancel.UseVisualStyleBackColor = true;
            btnCancel.Click += btnCancel_Click;
            // 
            // btnOk
            // 
            btnOk.Location = new Point(159, 104);
            btnOk.Name = "btnOk";
            btnOk.Size = new Size(75, 23);
            btnOk.TabIndex = 2;
            btnOk.Text = "ОК";
            btnOk.UseVisualStyleBackColor = true;
            btnOk.Click += btnOk_Click;
            // 
            // cmbUserType
            // 
            cmbUserType.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbUserType.FormattingEnabled = true;
            cmbUserType.Items.AddRange(new object[] { "cPos", "mkassa", "mkassa_QR", "oDengi", "optima", "CCT", "CCT_Web", "posSoft", "vendotek", "kicb", "demir_QR", "RenvoNex", "optima_QR", "optima_QR2", "finik" });
            cmbUserType.Location = new Point(70, 11);
            cmbUserType.Name = "cmbUserType";
            cmbUserType.Size = new Size(244, 23);
            cmbUserType.TabIndex = 0;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(30, 44);
            label2.Name = "label2";
            label2.Size = new Size(34, 15);
            label2.TabIndex = 4;
            label2.Text = "Имя:";
            // 
            // cmbName
            // 
            cmbName.Location = new Point(70, 41);
            cmbName.Name = "cmbName";
            cmbName.Size = new Size(245, 23);
            cmbName.TabIndex = 1;
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new Point(30, 73);
            label3.Name = "label3";
            label3.Size = new Size(33, 15);
            label3.TabIndex = 4;
            label3.Text = "Пин:";
            // 
            // txtPin
            // 
            txtPin.Location = new Point(70, 70);
            txtPin.Name = "txtPin";
            txtPin.PasswordChar = '*';
            txtPin.Size = new Size(245, 23);
            txtPin.TabIndex = 2;
            // 
            // EditUserDialog
            // 
            AcceptButton = btnOk;
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = btnCancel;
            ClientSize = new Size(326, 135);
            Controls.Add(txtPin);
            Controls.Add(label3);
            Controls.Add(cmbName);
            Controls.Add(label2);
            Controls.Add(cmbUserType);
            Controls.Add(btnOk);
            Controls.Add(btnCancel);
            Controls.Add(label1);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Name = "EditUserDialog";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Редактирование пользователя";
            Load += Dialog_Load;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}

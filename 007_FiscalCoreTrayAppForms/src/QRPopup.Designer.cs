using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace RenvoNexTrayApp.Forms
{
    partial class QRPopup
    {
        private IContainer components = null;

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
            ComponentResourceManager resources = new ComponentResourceManager(typeof(QRPopup));
            pnlLegacy = new Panel();
            pctPreview = new PictureBox();
            pnlTop = new Panel();
            btnCancel = new Button();
            pnlDefault = new Panel();
            pctPreview2 = new PictureBox();
            lblPrice = new Label();
            label3 = new Label();
            label1 = new Label();
            pnlSquare = new Panel();
            pctPreview3 = new PictureBox();
            pnlLegacy.SuspendLayout();
            ((ISupportInitialize)pctPreview).BeginInit();
            pnlTop.SuspendLayout();
            pnlDefault.SuspendLayout();
            ((ISupportInitialize)pctPreview2).BeginInit();
            pnlSquare.SuspendLayout();
            ((ISupportInitialize)pctPreview3).BeginInit();
            SuspendLayout();
            // 
            // pnlLegacy
            // 
            pnlLegacy.Controls.Add(pctPreview);
            pnlLegacy.Controls.Add(pnlTop);
            pnlLegacy.Location = new Point(0, 0);
            pnlLegacy.Name = "pnlLegacy";
            pnlLegacy.Size = new Size(600, 630);
            pnlLegacy.TabIndex = 5;
            // 
            // pctPreview
            // 
            pctPreview.BackColor = Color.White;
            pctPreview.BackgroundImageLayout = ImageLayout.Stretch;
            pctPreview.Location = new Point(26, 68);
            pctPreview.Name = "pctPreview";
            pctPreview.Size = new Size(550, 550);
            pctPreview.TabIndex = 6;
            pctPreview.TabStop = false;
            // 
            // pnlTop
            // 
            pnlTop.Controls.Add(btnCancel);
            pnlTop.Dock = DockStyle.Top;
            pnlTop.Location = new Point(0, 0);
            pnlTop.Name = "pnlTop";
            pnlTop.Size = new Size(600, 61);
            pnlTop.TabIndex = 5;
            // 
            // btnCancel
            // 
            btnCancel.Location = new Point(12, 12);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(576, 37);
            btnCancel.TabIndex = 3;
            btnCancel.Text = "Отмена";
            btnCancel.UseVisualStyleBackColor = true;
            btnCancel.Click += btnClose_Click;
            // 
            // pnlDefault
            // 
            pnlDefault.BackColor = Color.White;
            pnlDefault.Controls.Add(pctPreview2);
            pnlDefault.Controls.Add(lblPrice);
            pnlDefault.Controls.Add(label3);
            pnlDefault.Controls.Add(label1);
            pnlDefault.Location = new Point(0, 0);
            pnlDefault.Name = "pnlDefault";
            pnlDefault.Size = new Size(600, 630);
            pnlDefault.TabIndex = 6;
            // 
            // pctPreview2
            // 
            pctPreview2.BackColor = Color.White;
            pctPreview2.BackgroundImageLayout = ImageLayout.Stretch;
            pctPreview2.Location = new Point(78, 78);
            pctPreview2.Name = "pctPreview2";
            pctPreview2.Size = new Size(450, 450);
            pctPreview2.TabIndex = 6;
            pctPreview2.TabStop = false;
            // 
            // lblPrice
            // 
            lblPrice.Font = new Font("Segoe UI", 15.75F, FontStyle.Regular, GraphicsUnit.Point);
            lblPrice.Location = new Point(121, 531);
            lblPrice.Name = "lblPrice";
            lblPrice.Size = new Size(370, 33);
            lblPrice.TabIndex = 7;
            lblPrice.Text = "Сумма к оплате: 149.90 сом";
            lblPrice.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // label3
            // 
            label3.BackColor = Color.White;
            label3.Font = new Font("Segoe UI", 20.25F, FontStyle.Regular, GraphicsUnit.Point);
            label3.ForeColor = SystemColors.ActiveCaption;
            label3.Location = new Point(177, 571);
            label3.Name = "label3";
            label3.Size = new Size(250, 50);
            label3.TabIndex = 7;
            label3.Text = "Назад";
            label3.TextAlign = ContentAlignment.MiddleCenter;
            label3.Click += btnClose_Click;
            // 
            // label1
            // 
            label1.Font = new Font("Segoe UI", 18F, FontStyle.Bold, GraphicsUnit.Point);
            label1.Location = new Point(154, 0);
            label1.Name = "label1";
            label1.Size = new Size(296, 87);
            label1.TabIndex = 7;
            label1.Text = "Отсканируйте QR-код при помощи телефона";
            label1.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // pnlSquare
            // 
            pnlSquare.BackColor = Color.White;
            pnlSquare.Controls.Add(pctPreview3);
            pnlSquare.Location = new Point(0, 0);
            pnlSquare.Name = "pnlSquare";
            pnlSquare.Size = new Size(600, 630);
            pnlSquare.TabIndex = 7;
            // 
            // pctPreview3
            // 
            pctPreview3.BackColor = Color.White;
            pctPreview3.BackgroundImageLayout = ImageLayout.Stretch;
            pctPreview3.Dock = DockStyle.Fill;
            pctPreview3.Location = new Point(0, 0);
            pctPreview3.Name = "pctPreview3";
            pctPreview3.Size = new Size(600, 630);
            pctPreview3.TabIndex = 6;
            pctPreview3.TabStop = false;
            // 
            // QRPopup
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            BackgroundImage = (Image)resources.GetObject("$this.BackgroundImage");
            BackgroundImageLayout = ImageLayout.Stretch;
            ClientSize = new Size(600, 630);
            ControlBox = false;
            Controls.Add(pnlDefault);
            Controls.Add(pnlLegacy);
            Controls.Add(pnlSquare);
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            MinimizeBox = false;
            MinimumSize = new Size(600, 600);
            Name = "QRPopup";
            ShowIcon = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Отсканируйте QR код";
            TopMost = true;
            Resize += QRPopup_Resize;
            pnlLegacy.ResumeLayout(false);
            ((ISupportInitialize)pctPreview).EndInit();
            pnlTop.ResumeLayout(false);
            pnlDefault.ResumeLayout(false);
            ((ISupportInitialize)pctPreview2).EndInit();
            pnlSquare.ResumeLayout(false);
            ((ISupportInitialize)pctPreview3).EndInit();
            ResumeLayout(false);
        }

        private Panel pnlLegacy;
        private PictureBox pctPreview;
        private Panel pnlTop;
        private Button btnCancel;
        private Panel pnlDefault;
        private Label lblPrice;
        private Label label3;
        private Label label1;
        private PictureBox pctPreview2;
        private Panel pnlSquare;
        private PictureBox pctPreview3;
    }
}

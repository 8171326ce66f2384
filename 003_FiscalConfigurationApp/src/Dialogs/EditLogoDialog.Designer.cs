using System.Drawing;
using System.Windows.Forms;

namespace FiscalConfigurationApp.Dialogs
{
    partial class EditLogoDialog
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private readonly string fmNumber;
        private readonly Bitmap defaultLogo;
        private readonly Bitmap originalLogo;
        private readonly int logoWidth;
        private readonly int logoHeight;
        private Bitmap logo;
        private Bitmap previewImg;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            pnlControls = new Panel();
            btnReset = new Button();
            btnClear = new Button();
            btnUpload = new Button();
            btnLoadFile = new Button();
            btnLoadDefault = new Button();
            pnlPreview = new Panel();
            pctPreview = new PictureBox();
            pnlControls.SuspendLayout();
            pnlPreview.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pctPreview).BeginInit();
            SuspendLayout();
            // 
            // pnlControls
            // 
            pnlControls.Controls.Add(btnReset);
            pnlControls.Controls.Add(btnClear);
            pnlControls.Controls.Add(btnUpload);
            pnlControls.Controls.Add(btnLoadFile);
            pnlControls.Controls.Add(btnLoadDefault);
            pnlControls.Location = new System.Drawing.Point(-1, 264);
            pnlControls.Name = "pnlControls";
            pnlControls.Size = new System.Drawing.Size(504, 96);
            pnlControls.TabIndex = 1;
            // 
            // btnReset
            // 
            btnReset.Location = new System.Drawing.Point(13, 7);
            btnReset.Name = "btnReset";
            btnReset.Size = new System.Drawing.Size(87, 23);
            btnReset.TabIndex = 6;
            btnReset.Text = "Сбросить";
            btnReset.UseVisualStyleBackColor = true;
            btnReset.Click += btnReset_Click;
            // 
            // btnClear
            // 
            btnClear.Location = new System.Drawing.Point(13, 65);
            btnClear.Name = "btnClear";
            btnClear.Size = new System.Drawing.Size(400, 23);
            btnClear.TabIndex = 10;
            btnClear.Text = "Удалить лого";
            btnClear.UseVisualStyleBackColor = true;
            btnClear.Click += btnClear_Click;
            // 
            // btnUpload
            // 
            btnUpload.Location = new System.Drawing.Point(13, 36);
            btnUpload.Name = "btnUpload";
            btnUpload.Size = new System.Drawing.Size(400, 23);
            btnUpload.TabIndex = 9;
            btnUpload.Text = "Установить";
            btnUpload.UseVisualStyleBackColor = true;
            btnUpload.Click += btnUpload_Click;
            // 
            // btnLoadFile
            // 
            btnLoadFile.Location = new System.Drawing.Point(275, 7);
            btnLoadFile.Name = "btnLoadFile";
            btnLoadFile.Size = new System.Drawing.Size(138, 23);
            btnLoadFile.TabIndex = 8;
            btnLoadFile.Text = "Загрузить из файла";
            btnLoadFile.UseVisualStyleBackColor = true;
            btnLoadFile.Click += btnLoadFile_Click;
            // 
            // btnLoadDefault
            // 
            btnLoadDefault.Location = new System.Drawing.Point(104, 7);
            btnLoadDefault.Name = "btnLoadDefault";
            btnLoadDefault.Size = new System.Drawing.Size(165, 23);
            btnLoadDefault.TabIndex = 7;
            btnLoadDefault.Text = "Использовать дефолтный";
            btnLoadDefault.UseVisualStyleBackColor = true;
            btnLoadDefault.Click += btnLoadDefault_Click;
            // 
            // pnlPreview
            // 
            pnlPreview.AutoScroll = true;
            pnlPreview.Controls.Add(pctPreview);
            pnlPreview.Location = new System.Drawing.Point(-4, -1);
            pnlPreview.Name = "pnlPreview";
            pnlPreview.Size = new System.Drawing.Size(430, 266);
            pnlPreview.TabIndex = 2;
            // 
            // pctPreview
            // 
            pctPreview.BackgroundImageLayout = ImageLayout.None;
            pctPreview.BorderStyle = BorderStyle.FixedSingle;
            pctPreview.Location = new System.Drawing.Point(15, 8);
            pctPreview.Name = "pctPreview";
            pctPreview.Size = new System.Drawing.Size(400, 250);
            pctPreview.TabIndex = 1;
            pctPreview.TabStop = false;
            // 
            // EditLogoDialog
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(422, 360);
            Controls.Add(pnlControls);
            Controls.Add(pnlPreview);
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "EditLogoDialog";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Редактирование логотипа";
            FormClosing += EditLogoDialog_FormClosing;
            Load += EditLogoDialog_Load;
            pnlControls.ResumeLayout(false);
            pnlPreview.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)pctPreview).EndInit();
            ResumeLayout(false);
        }
        #endregion

        private Panel pnlControls;
        private Button btnReset;
        private Button btnClear;
        private Button btnUpload;
        private Button btnLoadFile;
        private Button btnLoadDefault;
        private Panel pnlPreview;
        private PictureBox pctPreview;
    }
}

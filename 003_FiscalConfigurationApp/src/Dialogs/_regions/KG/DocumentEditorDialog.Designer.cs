namespace FiscalConfigurationApp.Dialogs._regions.KG
{
    partial class DocumentEditorDialog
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
            label1 = new System.Windows.Forms.Label();
            dtFrom = new System.Windows.Forms.DateTimePicker();
            label2 = new System.Windows.Forms.Label();
            dtTo = new System.Windows.Forms.DateTimePicker();
            btnLoad = new System.Windows.Forms.Button();
            grdDocuments = new System.Windows.Forms.DataGridView();
            colDocId = new System.Windows.Forms.DataGridViewTextBoxColumn();
            colType = new System.Windows.Forms.DataGridViewTextBoxColumn();
            colDate = new System.Windows.Forms.DataGridViewTextBoxColumn();
            colAmount = new System.Windows.Forms.DataGridViewTextBoxColumn();
            txtDocument = new System.Windows.Forms.TextBox();
            btnSave = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)grdDocuments).BeginInit();
            SuspendLayout();
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(12, 15);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(17, 15);
            label1.TabIndex = 10;
            label1.Text = "С:";
            // 
            // dtFrom
            // 
            dtFrom.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            dtFrom.Location = new System.Drawing.Point(35, 12);
            dtFrom.Name = "dtFrom";
            dtFrom.Size = new System.Drawing.Size(110, 23);
            dtFrom.TabIndex = 0;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(151, 15);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(24, 15);
            label2.TabIndex = 11;
            label2.Text = "По:";
            // 
            // dtTo
            // 
            dtTo.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            dtTo.Location = new System.Drawing.Point(181, 12);
            dtTo.Name = "dtTo";
            dtTo.Size = new System.Drawing.Size(110, 23);
            dtTo.TabIndex = 1;
            // 
            // btnLoad
            // 
            btnLoad.Location = new System.Drawing.Point(297, 12);
            btnLoad.Name = "btnLoad";
            btnLoad.Size = new System.Drawing.Size(85, 23);
            btnLoad.TabIndex = 2;
            btnLoad.Text = "Загрузить";
            btnLoad.UseVisualStyleBackColor = true;
            btnLoad.Click += btnLoad_Click;
            // 
            // grdDocuments
            // 
            grdDocuments.AllowUserToAddRows = false;
            grdDocuments.AllowUserToDeleteRows = false;
            grdDocuments.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            grdDocuments.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            grdDocuments.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            grdDocuments.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] { colDocId, colType, colDate, colAmount });
            grdDocuments.Location = new System.Drawing.Point(12, 41);
            grdDocuments.MultiSelect = false;
            grdDocuments.Name = "grdDocuments";
            grdDocuments.ReadOnly = true;
            grdDocuments.RowTemplate.Height = 25;
            grdDocuments.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            grdDocuments.Size = new System.Drawing.Size(370, 397);
            grdDocuments.TabIndex = 3;
            grdDocuments.SelectionChanged += grdDocuments_SelectionChanged;
            // 
            // colDocId
            // 
            colDocId.HeaderText = "№ ФД";
            colDocId.Name = "colDocId";
            colDocId.ReadOnly = true;
            // 
            // colType
            // 
            colType.HeaderText = "Тип";
            colType.Name = "colType";
            colType.ReadOnly = true;
            // 
            // colDate
            // 
            colDate.HeaderText = "Дата";
            colDate.Name = "colDate";
            colDate.ReadOnly = true;
            // 
            // colAmount
            // 
            colAmount.HeaderText = "Сумма";
            colAmount.Name = "colAmount";
            colAmount.ReadOnly = true;
            // 
            // txtDocument
            // 
            txtDocument.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            txtDocument.Font = new System.Drawing.Font("Consolas", 9F);
            txtDocument.Location = new System.Drawing.Point(388, 41);
            txtDocument.Multiline = true;
            txtDocument.Name = "txtDocument";
            txtDocument.ReadOnly = true;
            txtDocument.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            txtDocument.Size = new System.Drawing.Size(384, 368);
            txtDocument.TabIndex = 4;
            txtDocument.WordWrap = false;
            // 
            // btnSave
            // 
            btnSave.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            btnSave.Enabled = false;
            btnSave.Location = new System.Drawing.Point(682, 415);
            btnSave.Name = "btnSave";
            btnSave.Size = new System.Drawing.Size(90, 23);
            btnSave.TabIndex = 5;
            btnSave.Text = "Сохранить";
            btnSave.UseVisualStyleBackColor = true;
            btnSave.Click += btnSave_Click;
            // 
            // DocumentEditorDialog
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(784, 450);
            Controls.Add(btnSave);
            Controls.Add(txtDocument);
            Controls.Add(grdDocuments);
            Controls.Add(btnLoad);
            Controls.Add(dtTo);
            Controls.Add(label2);
            Controls.Add(dtFrom);
            Controls.Add(label1);
            MinimumSize = new System.Drawing.Size(700, 300);
            Name = "DocumentEditorDialog";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Редактор документов";
            Load += DocumentEditorDialog_Load;
            ((System.ComponentModel.ISupportInitialize)grdDocuments).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.DateTimePicker dtFrom;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.DateTimePicker dtTo;
        private System.Windows.Forms.Button btnLoad;
        private System.Windows.Forms.DataGridView grdDocuments;
        private System.Windows.Forms.DataGridViewTextBoxColumn colDocId;
        private System.Windows.Forms.DataGridViewTextBoxColumn colType;
        private System.Windows.Forms.DataGridViewTextBoxColumn colDate;
        private System.Windows.Forms.DataGridViewTextBoxColumn colAmount;
        private System.Windows.Forms.TextBox txtDocument;
        private System.Windows.Forms.Button btnSave;
    }
}

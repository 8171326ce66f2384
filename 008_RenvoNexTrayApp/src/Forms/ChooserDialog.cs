/*
 * Shows tray pop-up dialogs that let the user pick one option for a pending chooser request and
 * then post the chosen id back. Sync receives the current pending requests. For each id with no
 * open dialog, it fetches that request's options and opens a dialog. It then closes any open
 * dialog whose id is no longer listed. Clicking an option or Cancel closes the dialog and sends
 * the result, and all instances share the static dialog list and skip flag.
 */
using Commons.Utils;
using Newtonsoft.Json.Linq;
using RenvoNexTrayApp.Forms;
using RenvoNexTrayApp.Helpers;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenvoNexTrayApp.Forms
{
    public class ChooserDialog : BaseForm
    {
        private readonly FiscalCoreWrapper fiscalCoreWrapper;

        /// <summary>
        /// Set whenever any dialog closes; the next Sync call clears it and returns at once,
        /// skipping one round of opening and closing dialogs.
        /// </summary>
        private static bool skipCheck = false;
        private System.ComponentModel.IContainer components;

        public string Id { get; }
        private System.Windows.Forms.Panel pnlChoose;
        private Button btnCancel;
        /// <summary>
        /// Open dialogs matched to requests by Id; Sync adds to it and FormClosed removes from it.
        /// </summary>
        private static readonly List<ChooserDialog> dialogs = new();

        public ChooserDialog(FiscalCoreWrapper fiscalCoreWrapper, string id, string message, JArray options)
        {
            Id = id;
            this.fiscalCoreWrapper = fiscalCoreWrapper;

            InitializeComponent();

            Text = message;

            foreach (JObject o in options.OfType<JObject>())
            {
                string oId = o.Value<string>("id");
                // A missing title falls back to the option id.
                string title = o.ContainsKey("title") ? o.Value<string>("title") : oId;

                Bitmap image = o.ContainsKey("image") ? BitmapHelper.base64ToWindowsBitmap(o.Value<string>("image")) : null;

                if (image != null)
                {
                    // An image over 40 pixels in either dimension is stretched to exactly 40x40
                    // without keeping its aspect ratio, so 80x20 becomes 40x40; the original
                    // bitmap is disposed.
                    if (image.Width > 40 || image.Height > 40)
                    {
                        Bitmap img = image;
                        image = new Bitmap(img, new Size(40, 40));
                        img.Dispose();
                    }
                }

                // Buttons are stacked by how many are already in the panel, so the third button
                // gets Top 2*55+15=125.
                Button btn = new Button()
                {
                    Text = title,
                    Tag = oId,
                    Image = image,
                    ImageAlign = ContentAlignment.MiddleLeft,
                    TextAlign = ContentAlignment.MiddleLeft,
                    TextImageRelation = TextImageRelation.ImageBeforeText,
                    Left = 0,
                    Top = pnlChoose.Controls.Count * 55 + 15,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowOnly,
                    MaximumSize = new Size(500, 50),
                    Size = new Size(200, 50),
                    Font = new Font("Arial", 16),
                    FlatStyle = FlatStyle.Flat
                };
                btn.FlatAppearance.BorderSize = 1;

                btn.Click += async (object sender, EventArgs e) =>
                {
                    // Closing first raises FormClosed, which removes this dialog from the list and
                    // sets skipCheck before the result is sent.
                    Close();
                    await SendResult(oId);
                };

                pnlChoose.Controls.Add(btn);
            }
        }

        private void Dialog_Load(object sender, EventArgs e)
        {
            try
            {
                // With no buttons Max throws, the empty catch swallows it, and the designer sizes
                // stay. Widest button 250 gives w=280 and every button width 250; five buttons
                // give h=5*55+30=305, capped at 700.
                int w = Math.Min(600, pnlChoose.Controls.OfType<Button>().Max(b => b.Width) + 30);

                foreach (Button b in pnlChoose.Controls.OfType<Button>())
                {
                    b.Width = w - 30;
                }

                int h = Math.Min(700, pnlChoose.Controls.Count * 55 + 30);
                pnlChoose.Size = new Size(w, h);
                ClientSize = new Size(w, h + btnCancel.Height + 15);

                btnCancel.Left = ClientSize.Width - btnCancel.Width - 15;
                btnCancel.Top = ClientSize.Height - btnCancel.Height - 15;
            }
            catch { }
        }

        private async Task SendResult(string result)
        {
            // A null result, as sent by Cancel, goes out as an empty string.
            await fiscalCoreWrapper.MakeRequest(this, "tray/completeChooseRequest/", new JObject()
            {
                { "id", Id },
                { "result", result ?? string.Empty }
            });
        }

        private async void btnCancel_Click(object sender, EventArgs e)
        {
            Close();
            await SendResult(null);
        }

        private void Dialog_FormClosed(object sender, FormClosedEventArgs e)
        {
            dialogs.Remove(this);
            skipCheck = true;
        }

        public static async Task Sync(FiscalCoreWrapper wrapper, JObject[] requests)
        {
            if (skipCheck)
            {
                skipCheck = false;
                return;
            }

            List<string> ids = new List<string>();

            foreach (JObject o in requests.ToList())
            {
                string id = o.Value<string>("id");
                string message = o.Value<string>("message");

                if (!dialogs.Any(d => d.Id.Equals(id)))
                {
                    // If the reply is null or has no options, no dialog is added, so the same id
                    // is tried again on the next Sync.
                    JArray options = (await wrapper.MakeRequest(MainForm.Instance, "tray/getChooserRequest/", new JObject()
                    {
                        { "id", id }
                    }))?.getArray("options");

                    if (options != null)
                    {
                        ChooserDialog dialog = new ChooserDialog(wrapper, id, message, options);

                        dialogs.Add(dialog);
                        dialog.Show();
                    }
                }

                // Every listed id is kept, even one whose options could not be fetched.
                ids.Add(id);
            }

            // ToList copies the list first because Close raises FormClosed, which removes entries
            // from dialogs during the loop.
            dialogs.Where(d => !ids.Contains(d.Id)).ToList().ForEach(d => d.Close());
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
            pnlChoose = new System.Windows.Forms.Panel();
            btnCancel = new System.Windows.Forms.Button();
            SuspendLayout();
            // 
            // pnlChoose
            // 
            pnlChoose.AutoScroll = true;
            pnlChoose.Location = new System.Drawing.Point(14, 13);
            pnlChoose.Name = "pnlChoose";
            pnlChoose.Size = new System.Drawing.Size(283, 217);
            pnlChoose.TabIndex = 0;
            // 
            // btnCancel
            // 
            btnCancel.Font = new System.Drawing.Font("Segoe UI", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            btnCancel.Location = new System.Drawing.Point(181, 236);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new System.Drawing.Size(116, 41);
            btnCancel.TabIndex = 0;
            btnCancel.Text = "Отмена";
            btnCancel.UseVisualStyleBackColor = true;
            btnCancel.Click += btnCancel_Click;
            // 
            // ChooserDialog
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(312, 282);
            ControlBox = false;
            Controls.Add(btnCancel);
            Controls.Add(pnlChoose);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            Name = "ChooserDialog";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "Выбор";
            TopMost = true;
            FormClosed += Dialog_FormClosed;
            Load += Dialog_Load;
            ResumeLayout(false);
        }
    }
}

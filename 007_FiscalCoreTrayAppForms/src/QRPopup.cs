/*
 * Shows a borderless, topmost popup with a QR image decoded from base64, and lets the user abort
 * the pending POS action. The constructor reads the "qrMode", "qrSize" and "qrFullScreen" registry
 * settings, hides the top-level panels, fills and shows the one chosen by mode, optionally scales
 * it and its fonts, then places the window on the given screen. UpdatePanel keeps the active panel
 * centred after scaling and on every resize. The Cancel button and the "Назад" label both send the
 * abort request through the core wrapper.
 */
using RenvoNexTrayApp.Helpers;
using Newtonsoft.Json.Linq;
using System;
using System.Drawing;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Commons.Utils;

namespace RenvoNexTrayApp.Forms
{
    public partial class QRPopup : Form
    {
        private readonly FiscalCoreWrapper coreWrapper;
        private readonly int originalPort;
        private readonly string qrData;
        private readonly string originalFmNumber;

        /// <summary>
        /// The one panel made visible; UpdatePanel centres it in the client area.
        /// </summary>
        private readonly Panel? activePanel;
        private readonly int qrSize;


        public QRPopup(FiscalCoreWrapper coreWrapper, string originalFmNumber, int originalPort, string title, string qrData, string? qr, string? total, Screen screen)
        {
            this.coreWrapper = coreWrapper;
            this.originalPort = originalPort;
            this.qrData = qrData;
            this.originalFmNumber = originalFmNumber;

            InitializeComponent();

            var qrMode = RegistryHelper.GetSetting<string>("qrMode", string.Empty);
            // Percentage of the designer size, where 100 means no scaling; a non-numeric value
            // makes int.Parse throw.
            qrSize = int.Parse(RegistryHelper.GetSetting<string>("qrSize", "100"));
            bool qrFullScreen = RegistryHelper.GetSetting<bool>("qrFullScreen", false);

            // The designer stacks all three panels at (0,0) with the same 600x630 size, so each is
            // hidden before one is chosen.
            foreach (var control in Controls.OfType<Panel>())
            {
                control.Visible = false;
            }

            Text += ": " + title;


            activePanel = null;
            // Any mode other than "legacy" or "square", including the empty default, uses
            // pnlDefault.
            switch (qrMode)
            {
                case "legacy":
                    pctPreview.BackgroundImage = BitmapHelper.base64ToWindowsBitmap(qr);
                    activePanel = pnlLegacy;
                    break;
                case "square":
                    pctPreview3.BackgroundImage = BitmapHelper.base64ToWindowsBitmap(qr);
                    activePanel = pnlSquare;
                    if (qrFullScreen)
                    {
                        // Makes the form a square of the working area's shorter side, e.g.
                        // 1920x1040 gives 1040x1040.
                        Width = Height = Math.Min(screen.WorkingArea.Width, screen.WorkingArea.Height);
                        pnlSquare.Width = pnlSquare.Height = Height;
                    }
                    break;
                default:
                    pctPreview2.BackgroundImage = BitmapHelper.base64ToWindowsBitmap(qr);
                    // With a total of "149.90" the label reads "Сумма к оплате: 149.90 сом"; with
                    // no total it shows the title.
                    lblPrice.Text = !string.IsNullOrEmpty(total) ? "Сумма к оплате: " + total + " сом" : title;
                    activePanel = pnlDefault;
                    break;
            }

            try
            {
                // Looks one folder above the executable's folder; any load error is swallowed and
                // the designer background stays.
                var backgroundPath =
                    Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"../background.png");
                if (File.Exists(backgroundPath))
                {
                    BackgroundImage = Image.FromFile(backgroundPath);
                }
            }
            catch
            {
                //ignore
            }

            if (activePanel != null)
            {
                activePanel.Visible = true;
            }


            // With qrSize 150 the factor is 1.5. Fonts are scaled separately because Control.Scale
            // changes sizes and locations but not fonts.
            if (qrSize != 100 && activePanel != null)
            {
                float scaleFactor = (qrSize / 100f);
                if (qrFullScreen)
                {
                    activePanel.Scale(new SizeF(scaleFactor, scaleFactor));
                    UpdateFonts(activePanel.Controls, scaleFactor);
                }
                else
                {
                    Scale(new SizeF(scaleFactor, scaleFactor));
                    UpdateFonts(Controls, scaleFactor);
                }

                UpdatePanel();
            }


            // The else branch centres the form by hand, e.g. a 600x630 form on a 1920x1040 area at
            // the origin lands at (660, 205).
            if (qrFullScreen)
            {
                StartPosition = FormStartPosition.Manual;
                Location = screen.WorkingArea.Location;
                Size = screen.WorkingArea.Size;
                WindowState = FormWindowState.Maximized;
            }
            else
            {
                StartPosition = FormStartPosition.Manual;
                Location = new Point(
                    screen.WorkingArea.Left + screen.WorkingArea.Width / 2 - Width / 2,
                    screen.WorkingArea.Top + screen.WorkingArea.Height / 2 - Height / 2
                );
            }
        }

        /// <summary>
        /// Walks the tree depth-first, giving each control a new font of the same family and style
        /// at size times scale.
        /// </summary>
        private void UpdateFonts(Control.ControlCollection controls, float scale)
        {
            foreach (Control control in controls)
            {
                if (control.Font != null)
                {
                    control.Font = new Font(
                        control.Font.FontFamily,
                        control.Font.Size * scale,
                        control.Font.Style
                    );
                }
                if (control.HasChildren)
                {
                    UpdateFonts(control.Controls, scale);
                }
            }
        }

        public string Qr => qrData;

        /// <summary>
        /// Aborts on the same scheme and host as ServerUrl but on originalPort when it is positive;
        /// otherwise passes no URL. The button stays disabled unless MakeRequest returns null.
        /// Nothing here closes the form.
        /// </summary>
        private async void btnClose_Click(object? sender, EventArgs e)
        {
            string? requestUrl = null;
            btnCancel.Enabled = false;

            if (originalPort > 0)
            {
                var url = new Uri(coreWrapper.ServerUrl);
                requestUrl = url.Scheme + "://" + url.Host + ":" + originalPort;
            }

            var response = await coreWrapper.MakeRequest(
                this,
                "bills/abortPosAction", new JObject {["fmNumber"] = originalFmNumber},
                true, requestUrl
            );

            if (response == null)
            {
                btnCancel.Enabled = true;
            }
        }

        private void QRPopup_Resize(object? sender, EventArgs? e)
        {
            UpdatePanel();

        }

        /// <summary>
        /// Offsets go negative when the panel is larger than the client area.
        /// </summary>
        private void UpdatePanel()
        {
            if (activePanel != null)
            {
                activePanel.Location = new Point(
                    (ClientSize.Width - activePanel.Width) / 2,
                    (ClientSize.Height - activePanel.Height) / 2
                );
            }
        }
    }
}

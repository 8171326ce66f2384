/*
 * Lets the user view, replace, reset, upload or delete the logo for the device given by fmNumber.
 * Logos come in and go out as Base64 text. Every bitmap passed to SetLogo first goes through
 * ProcessLogo, which shrinks it to the logoWidth×logoHeight box and turns it into black and white.
 * SetLogo owns the current bitmap, disposes the previous one, and calls UpdateState to resize the
 * form and repaint the preview. originalLogo and defaultLogo are kept unprocessed, so Reset and
 * the default button can rebuild from them as often as needed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Threading;

namespace FiscalConfigurationApp.Dialogs
{
    public partial class EditLogoDialog : Form
    {
        public EditLogoDialog(string fmNumber, JObject data, string defaultLogo)
        {
            this.fmNumber = fmNumber;

            InitializeComponent();

            // A default logo that fails to decode is ignored, which leaves defaultLogo null;
            // UpdateState then disables the default button.
            if (!string.IsNullOrEmpty(defaultLogo))
            {
                try
                {
                    this.defaultLogo = LoadBitmap(defaultLogo);
                }
                catch
                {

                }
            }

            // logoWidth and logoHeight must be read before ProcessLogo runs, because it uses them
            // as the target box.
            var logo = data.GetValue("logo")?.ToObject<string>();
            logoWidth = data.GetValue("logoWidth").ToObject<int>();
            logoHeight = data.GetValue("logoHeight").ToObject<int>();

            if (!string.IsNullOrEmpty(logo))
            {
                try
                {
                    originalLogo = LoadBitmap(logo);
                    SetLogo(ProcessLogo(originalLogo));
                }
                catch
                {

                }
            }

            // This follows the raw "logo" value, not whether decoding worked, so a logo that fails
            // to decode still enables Delete.
            btnClear.Enabled = logo != null;
        }

        /// <summary>
        /// The image is copied into a new Bitmap because an Image from FromStream needs its stream
        /// open for as long as it lives; the copy lets both be disposed here.
        /// </summary>
        private Bitmap LoadBitmap(string data)
        {
            var bytes = Convert.FromBase64String(data);
            using (var stream = new MemoryStream(bytes))
            using (var img = Image.FromStream(stream))
                return new Bitmap(img);
        }

        /// <summary>
        /// Encodes as PNG and returns Base64, the format LoadBitmap reads.
        /// </summary>
        private string SaveBitmap(Bitmap bitmap)
        {
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);

                stream.Seek(0, SeekOrigin.Begin);
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        /// <summary>
        /// Gives the inner preview area (width minus the 30-pixel margins) the printable aspect
        /// ratio; e.g. width 400 with a 576×200 box gives (370/576·200)=128, plus 30 = 158.
        /// </summary>
        private void UpdateState()
        {
            pctPreview.Height = (int)((pctPreview.Width - 30d) / logoWidth * logoHeight) + 30;
            // The panel is capped at the screen's working height minus 200 and scrolls
            // (AutoScroll) when the preview is taller.
            pnlPreview.Height = Math.Min(pctPreview.Height, Screen.FromHandle(this.Handle).WorkingArea.Height - 200);
            pnlControls.Top = pctPreview.Top + pnlPreview.Height;

            // Only the height changes, so the buttons stay at the bottom of the form.
            ClientSize = new Size(ClientSize.Width, pnlControls.Top + pnlControls.Height);

            PaintPreview();
            btnUpload.Enabled = logo != null;
            btnLoadDefault.Enabled = defaultLogo != null;
        }

        /// <summary>
        /// Redraws the preview into a fresh bitmap sized to the picture box. The image is detached
        /// before the old bitmap is disposed, so the control never holds a disposed image.
        /// </summary>
        private void PaintPreview()
        {
            pctPreview.Image = null;

            previewImg?.Dispose();
            previewImg = new Bitmap(pctPreview.Width, pctPreview.Height);
            using (var g = Graphics.FromImage(previewImg))
            {
                g.Clear(Color.White);

                if (logo != null)
                {
                    var width = pctPreview.Width - 30;
                    var height = pctPreview.Height - 30;

                    var logoWidth2 = logo.Width;
                    var logoHeight2 = logo.Height;

                    // Scales down to fit the inner area while keeping the aspect ratio; e.g. a
                    // 500×100 logo in a 370-wide area becomes 370×74. Width is fitted first, then
                    // height.
                    if (logo.Width > width)
                    {
                        logoWidth2 = width;
                        logoHeight2 = (int)(1.0 * width / logo.Width * logo.Height);
                    }

                    if (logoHeight2 > height)
                    {
                        logoHeight2 = height;
                        logoWidth2 = (int)(1.0 * height / logo.Height * logo.Width);
                    }

                    // Centered horizontally and drawn from the top edge. The green frame drawn
                    // next marks the 15-pixel margin.
                    g.DrawImage(logo, new Rectangle(pctPreview.Width / 2 - logoWidth2 / 2, 0, logoWidth2, logoHeight2));
                }

                g.DrawRectangle(Pens.DarkGreen, new Rectangle(15, 15, pctPreview.Width - 30, pctPreview.Height - 30));
            }
            pctPreview.Image = previewImg;
        }

        /// <summary>
        /// Takes ownership of newLogo. Null clears the preview and disables Upload.
        /// </summary>
        private void SetLogo(Bitmap newLogo)
        {
            if (logo != null)
            {
                logo.Dispose();
                logo = null;
            }

            logo = newLogo;
            UpdateState();
        }

        /// <summary>
        /// Returns a new bitmap and leaves the input undisposed, so callers keep ownership of the
        /// source.
        /// </summary>
        private Bitmap ProcessLogo(Bitmap bitmap)
        {
            if (bitmap == null)
                return null;

            int width, height;

            // Only ever shrinks, keeping the ratio. E.g. 800×400 into 400×150: width gives
            // 400×200, then height gives 300×150.
            if (bitmap.Width > logoWidth)
            {
                width = logoWidth;
                height = (int)(1.0 * bitmap.Height * logoWidth / bitmap.Width);
            }
            else
            {
                width = bitmap.Width;
                height = bitmap.Height;
            }

            if (height > logoHeight)
            {
                height = logoHeight;
                width = (int)(1.0 * bitmap.Width * logoHeight / bitmap.Height);
            }

            var res = new Bitmap(width, height);

            using (var g = Graphics.FromImage(res))
            {
                g.DrawImage(bitmap, new Rectangle(0, 0, width, height), new Rectangle(0, 0, bitmap.Width, bitmap.Height), GraphicsUnit.Pixel);
            }

            for (var x = 0; x < width; x++)
                for (var y = 0; y < height; y++)
                {
                    var color = res.GetPixel(x, y);
                    // Pixels with alpha at least 50 and weighted luminance at most 127 become
                    // black. All others, including near-transparent ones, become opaque white.
                    var val = color.A >= 50 && (int)((color.R * 0.3) + ((double)color.G * 0.59) + (color.B * 0.11)) <= 127 ? 0 : 255;
                    res.SetPixel(x, y, Color.FromArgb(255, val, val, val));
                }

            return res;
        }

        private void btnLoadFile_Click(object sender, EventArgs e)
        {
            using (var dlg = new OpenFileDialog()
            {
                Title = "Выберите картинку для логотипа",
                CheckFileExists = true,
                CheckPathExists = true,
                Filter = "*.png;*.jpg;*.jpeg;*.bmp;*.gif|*.png;*.jpg;*.jpeg;*.bmp;*.gif",
            })
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    // Disposed after processing because ProcessLogo draws into a separate bitmap.
                    using (var img = (Bitmap)Image.FromFile(dlg.FileName))
                    {
                        SetLogo(ProcessLogo(img));
                    }
                }
            }
        }

        private async void btnUpload_Click(object sender, EventArgs e)
        {
            // fmNumber plus the processed logo as PNG Base64; a non-null reply counts as success.
            var param = new JObject()
            {
                { "fmNumber", fmNumber },
                { "logo", SaveBitmap(logo) },
            };

            if (await RequestHelper.MakeRequest(this, "config/uploadPrinterLogo/", param) != null)
            {
                BeginInvoke(new Action(() => { MainForm.ShowInfo("Логотип установлен.", this); }));
                btnClear.Enabled = true;

                try
                {
                    // Waits one second, then asks the device for a self-test with the same
                    // parameters. Only failures of that self-test request reach this catch.
                    Thread.Sleep(1000);
                    await RequestHelper.MakeRequest(this, "commons/selfTest/", param);
                }
                catch (Exception ex)
                {
                    MainForm.ShowError(ex, this);
                }
            }
        }

        private async void btnClear_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(this, "Точно хотите удалить логотип?", "Внимание", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            // The same endpoint without a "logo" key is used to delete the logo.
            var param = new JObject()
            {
                { "fmNumber", fmNumber }
            };

            if (await RequestHelper.MakeRequest(this, "config/uploadPrinterLogo/", param) != null)
            {
                BeginInvoke(new Action(() => { MainForm.ShowInfo("Логотип удалён.", this); }));
                btnClear.Enabled = false;

                // Clearing locally happens only after the device confirms.
                SetLogo(null);

                try
                {
                    Thread.Sleep(1000);
                    await RequestHelper.MakeRequest(this, "commons/selfTest/", param);
                }
                catch (Exception ex)
                {
                    MainForm.ShowError(ex, this);
                }
            }
        }

        private void btnLoadDefault_Click(object sender, EventArgs e)
        {
            // Passing a null default gives a null logo, but the button is disabled in that case.
            SetLogo(ProcessLogo(defaultLogo));
        }

        private void btnReset_Click(object sender, EventArgs e)
        {
            // originalLogo is null when the dialog opened without a logo, so Reset then clears the
            // preview.
            SetLogo(ProcessLogo(originalLogo));
        }

        private void EditLogoDialog_Load(object sender, EventArgs e)
        {
            UpdateState();
        }

        /// <summary>
        /// originalLogo is not disposed here.
        /// </summary>
        private void EditLogoDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            logo?.Dispose();
            defaultLogo?.Dispose();
            previewImg?.Dispose();
        }
    }
}

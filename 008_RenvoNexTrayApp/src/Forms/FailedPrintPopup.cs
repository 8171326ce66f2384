/*
 * A popup shows one or more base64 bitmaps as a single vertically stacked preview. It can save
 * that preview as a PNG or send the original text back for printing through the fiscal core
 * wrapper. The combined bitmap lives as long as the form and is released when the form closes.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenvoNexTrayApp.Helpers;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace RenvoNexTrayApp.Forms;

public partial class FailedPrintPopup : BaseForm
{
    private readonly FiscalCoreWrapper coreWrapper;
    private readonly string originalData;
    private readonly int originalPort;
    private readonly string originalFmNumber;

    private readonly Bitmap targetBitmap;

    public FailedPrintPopup(FiscalCoreWrapper coreWrapper, string[] bitmaps, string originalData, int originalPort, string originalFmNumber)
    {
        this.coreWrapper = coreWrapper;
        this.originalData = originalData;
        this.originalPort = originalPort;
        this.originalFmNumber = originalFmNumber;
        InitializeComponent();

        // At least one entry is needed, because both branches read index 0.
        var parsedBitmaps = bitmaps.Select(b => BitmapHelper.base64ToWindowsBitmap(b)).ToArray();
        if (parsedBitmaps.Length == 1)
        {
            targetBitmap = parsedBitmaps[0];
        }
        else
        {
            // The width comes from the first image and the height is the sum of all heights. For
            // example, 300 and 200 tall images give a 500 tall canvas, with the second one drawn
            // at y=300.
            targetBitmap = new Bitmap(parsedBitmaps[0].Width, parsedBitmaps.Sum(t => t.Height));
            using (var graphics = Graphics.FromImage(targetBitmap))
            {
                int offset = 0;
                foreach (var bitmap in parsedBitmaps)
                {
                    graphics.DrawImageUnscaled(bitmap, 0, offset);
                    offset += bitmap.Height;
                    // Only the source parts are disposed here. In the single-image case, the
                    // source itself becomes targetBitmap.
                    bitmap.Dispose();
                }
            }
        }

        pctPreview.Image = targetBitmap;
        pctPreview.Height = targetBitmap.Height;
        pctPreview.Width = targetBitmap.Width;
        // Sizes the window 35 pixels wider than the image and keeps its current height.
        ClientSize = new Size(pctPreview.Width + 35, ClientSize.Height);

        Closed += (object sender, EventArgs args) =>
        {
            // The image is detached from the PictureBox before the bitmap is disposed.
            pctPreview.Image = null;
            targetBitmap.Dispose();
        };
    }

    private void btnSave_Click(object sender, EventArgs e)
    {
        using (var sfd = new SaveFileDialog()
               {
                   CheckPathExists = true,
                   Filter = "PNG|*.png"
               })
        {
            if (sfd.ShowDialog(this) == DialogResult.OK)
            {
                targetBitmap.Save(sfd.FileName, System.Drawing.Imaging.ImageFormat.Png);
            }
        }
    }

    private async void btnPrint_Click(object sender, EventArgs e)
    {
        // Stays disabled until the request completes, so a second click cannot start another
        // print.
        btnPrint.Enabled = false;
        string localPrintHost = null;
        if (originalPort > 0)
        {
            var serverUri = new Uri(coreWrapper.ServerUrl);
            localPrintHost = $"{serverUri.Scheme}://{serverUri.Host}:{originalPort}";
        }
        await coreWrapper.MakeRequest(this, "commons/printText", new JObject()
            {
                ["fmNumber"] = originalData,
                ["text"] = originalData,
                ["immediatePrint"] = true,
                ["ignoreFailed"] = true,
                ["fmNumber"] = originalFmNumber,
            },
            true,
            localPrintHost
        );
        btnPrint.Enabled = true;
    }

    private void FailedPrintPopup_Resize(object sender, EventArgs e)
    {
        // Keeps the scrolling picture panel filling the client area below the button bar.
        pnlPicture.Height = ClientSize.Height - pnlTop.Height;
    }
}

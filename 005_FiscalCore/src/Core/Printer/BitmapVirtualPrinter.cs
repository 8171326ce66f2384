/*
 * Virtual printer that saves output as an image file instead of sending it to a device. BeginPrint
 * clears the page list. Each Print stores a clone of the rendered page and disposes the caller's
 * copy. EndPrint stacks all stored pages top to bottom into one bitmap and saves it under a
 * "receipts" folder with a timestamped .jpg name. The page is a fixed 400 by 1000 at 203 dpi, and
 * the printer always reports ready.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Commons.Utils;
using Commons.Utils.Graphics;
using FiscalCore.Core.DTO;
using Newtonsoft.Json.Linq;

namespace FiscalCore.Core.Printer
{
    public class BitmapVirtualPrinter : BasePrinter
    {
        /// <summary>
        /// Receives the same logger passed to the base constructor and is used when building the
        /// renderer.
        /// </summary>
        private readonly ILogger logger;

        private const int BITMAP_HEIGHT = 1000;
        private const int BITMAP_WIDTH = 400;

        public override string Class => "bitmap";
        public override string Title => Class;

        public override int PrintWidth => BITMAP_WIDTH;

        public override int PrintHeight => BITMAP_HEIGHT;

        public override int DpiX => 203;

        public override int DpiY => 203;

        public override bool IsReady => true;

        private readonly string baseFolder;

        private readonly List<BitmapWrapper> bitmaps = new List<BitmapWrapper>();

        /// <summary>
        /// Leaves baseFolder unset, so working printer instances come from Create.
        /// </summary>
        public BitmapVirtualPrinter()
        {
        }

        private BitmapVirtualPrinter(ILogger logger, ILogoService logoService) : base(logger, logoService, null)
        {
            this.logger = logger;
            // Output lives in a "receipts" subfolder of FiscalCore.BASE_FOLDER. The folder is
            // created lazily in EndPrint.
            baseFolder = Path.Combine(FiscalCore.BASE_FOLDER, "receipts");
        }

        public override BasePrinter Create(ILogger logger, ILogoService logoService, JObject config)
        {
            return new BitmapVirtualPrinter( logger, logoService);
        }

        public override IPrinterRenderer CreateRenderer()
        {
            return new StandardGraphicRenderer(logger, null);
        }

        public override void Initialize()
        {
        }

        public override void BeginPrint()
        {
            bitmaps.Clear();
        }

        public override void Print(BitmapWrapper image)
        {
            try
            {
                // Print takes ownership of the passed image: the finally block disposes it even if
                // cloning fails, so callers must not use it after this call.
                bitmaps.Add(image.Clone());
            }
            finally
            {
                image.Dispose();
            }
        }

        public override void EndPrint(bool error)
        {
            // An empty job writes no file.
            if (bitmaps.Count == 0)
            {
                return;
            }
            int totalHeight = bitmaps.Sum(b => b.Height);
            // The canvas is as wide as the first page and as tall as all pages combined. For
            // example, pages of height 300, 500 and 200 give a 1000-high canvas, drawn at y = 0,
            // 300 and 800.
            using (BitmapWrapper bitmap = new BitmapWrapper(bitmaps[0].Width, totalHeight, default))
            {
                // Copies the first page's resolution so the saved file keeps the source DPI.
                bitmap.SetResolution(bitmaps[0].HorizontalResolution, bitmaps[0].VerticalResolution);
                int y = 0;
                using (GraphicsWrapper g = bitmap.GetGraphics())
                {
                    foreach (var b in bitmaps)
                    {
                        g.DrawImageUnscaled(b, 0, y);
                        y += b.Height;
                        // Each clone is disposed right after drawing. The list still holds these
                        // disposed references until the next BeginPrint clears it.
                        b.Dispose();
                    }
                    // The name is the local time to the millisecond, passed through
                    // Helper.GetUniqueFilename. The folder is created just before saving if it is
                    // missing.
                    string filename = Helper.GetUniqueFilename(Path.Combine(baseFolder, $"{DateTime.Now:yyyyMMddHHmmssfff}.jpg"));
                    if (!Directory.Exists(baseFolder))
                    {
                        Directory.CreateDirectory(baseFolder);
                    }
                    bitmap.Save(filename);
                }
            }
        }

        public override PrinterInfoDTO GetPrintersInfo()
        {
            return new PrinterInfoDTO(this, new JObject());
        }

        public override void Dispose()
        {
        }

    }
}

/*
 * Printer that keeps each printed strip in memory as a base64 string instead of sending it to a
 * device. It reports a fixed 576×1000 page at 200 dpi and is always ready. It renders through a
 * StandardGraphicRenderer created without config, so default fonts are used. BeginPrint clears the
 * stored strips, so GetBitmaps returns only the strips of the latest job, in print order.
 */
using Commons.Utils.Graphics;
using FiscalCore.Core.DTO;
using FiscalCore.Core.Printer.Receipts;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using Commons.Utils;
using System.Linq;

namespace FiscalCore.Core.Printer
{
    public class VirtualPrinter : BasePrinter
    {
        private readonly ILogger logger;

        private const int BITMAP_HEIGHT = 1000;
        private const int BITMAP_WIDTH = 576;

        /// <summary>
        /// The base64 images added by Print, one per strip flushed by the renderer.
        /// </summary>
        private readonly List<string> bitmaps = new List<string>();

        public VirtualPrinter(ILogger logger, ILogoService logoService) : base(logger, logoService, null)
        {
            this.logger = logger;
        }

        public override string Class => "virtual";

        public override string Title => Class;

        public override int PrintWidth => BITMAP_WIDTH;

        public override int PrintHeight => BITMAP_HEIGHT;

        /// <summary>
        /// At 200 dpi the graphic renderer's dpiScale ratio is exactly 1.
        /// </summary>
        public override int DpiX => 200;

        public override int DpiY => 200;

        public override bool IsReady => true;

        public override BasePrinter Create(ILogger logger, ILogoService logoService, JObject config)
        {
            return new VirtualPrinter(logger, logoService);
        }

        public override IPrinterRenderer CreateRenderer()
        {
            return new StandardGraphicRenderer(logger, null);
        }

        public override void Initialize()
        {
        }

        public string[] GetBitmaps()
        {
            // Returns a copy, so later prints do not change an array already handed out.
            return bitmaps.ToArray();
        }

        public override void BeginPrint()
        {
            bitmaps.Clear();
        }

        public override void Print(BitmapWrapper image)
        {
            // The image is disposed even if conversion fails, so callers must not use it after
            // Print.
            try
            {
                bitmaps.Add(Helper.bitmapToBase64(image, false));
            }
            finally
            {
                image.Dispose();
            }
        }

        public override void EndPrint(bool error)
        {

        }

        public override PrinterInfoDTO GetPrintersInfo()
        {
            // No printer information is available for this printer.
            return null;
        }

        public override void Dispose()
        {
        }
    }
}

/*
 * Drives an Atol printer through its vendor driver library for non-fiscal printing. Initialize
 * checks the "atolConfig" settings and reads the line width and pixel width once. After that, each
 * print job reopens the device in BeginPrint and closes it again in EndPrint, so no connection
 * stays open between jobs. Text, barcodes and 1-byte-per-pixel bitmaps are sent by setting driver
 * parameters and then calling a print command. When QR overlay is on, PrintQR only stores the
 * code, and PrintLine counts down the pending lines before printing it. Cash drawer and logo
 * upload open their own connection when the device is closed.
 */
using System;
using System.IO;
using System.Reflection;
using Atol.Drivers10.Fptr;
using Commons.Utils;
using Commons.Utils.Graphics;
using FiscalCore.Core.Commons;
using FiscalCore.Core.DTO;
using Newtonsoft.Json.Linq;

namespace FiscalCore.Core.Printer.Hardware.Atol
{
    public class AtolPrinter : BaseTextPrinter, ICashDrawerPrinter
    {

        public const int BITMAP_HEIGHT = 900;
        /// <summary>
        /// Shared by all instances, so the driver assembly is loaded from the application directory
        /// only by the first instance that finds it unset.
        /// </summary>
        private static bool libLoaded;
        private readonly ILogger logger;
        private readonly bool supportsQROverlay;
        private readonly string mode;
        private Fptr printer;
        private int maxChars;
        private int printWidth;
        /// <summary>
        /// Alignment and data of the QR waiting to be printed. Only the most recent PrintQR call is
        /// kept.
        /// </summary>
        private int currentQrAlign;
        private string currentQr;
        /// <summary>
        /// Number of text lines still to print before the deferred QR is printed. It is reset at
        /// the start of each job.
        /// </summary>
        private int qrCounter;
        private bool isReady;
        private int logoHeight;

        public AtolPrinter()
        {
        }

        private AtolPrinter(ILogger logger, ILogoService logoService, JObject config) : base(logger, logoService, config)
        {
            if (!libLoaded)
            {
                Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Atol.Drivers10.Fptr.dll"));
                libLoaded = true;
            }
            this.logger = logger;
            supportsQROverlay = Helper.getBool(config, "qrOverlay");
            mode = Helper.getString(config, "mode");
            logger.Log(Class, "Initializing Atol printer");
        }

        public override string Class => "atol";

        public override string Title => "Атол";

        /// <summary>
        /// Taken from the device by ReadPrinterData, so it stays 0 until Initialize or BeginPrint
        /// has run.
        /// </summary>
        public override int PrintWidth => printWidth;

        public override int PrintHeight => BITMAP_HEIGHT;

        public override int DpiX => 203;

        public override int DpiY => 203;

        public override int LogoHeight => BITMAP_HEIGHT;
        public override bool IsReady => isReady;

        public override int MaxChars => maxChars;

        public override bool SupportsQROverlay => supportsQROverlay;

        public override PrinterInfoDTO GetPrintersInfo()
        {
            return new PrinterInfoDTO(this, new JObject
            {
            });
        }

        public override BasePrinter Create(ILogger logger, ILogoService logoService, JObject config)
        {
            return new AtolPrinter(logger, logoService, config);
        }

        /// <summary>
        /// Requires an "atolConfig" object in the config, whose JSON text is passed to the driver
        /// as its settings. The device is opened only to read its data and is always closed again.
        /// </summary>
        public override void Initialize()
        {
            string atolConfig = config.ContainsKey("atolConfig") ? Helper.getObject(config, "atolConfig")
                .ToString() : null;
            if (string.IsNullOrEmpty(atolConfig))
            {
                throw new FiscalCoreException(FiscalErrorEnum.GENERAL_ERROR, "Принтер Атол не настроен")
                {
                    Tag = Title,
                };
            }
            printer = new Fptr();
            CheckError(printer.setSettings(atolConfig));
            CheckError(printer.open());
            try
            {
                ReadPrinterData();
            }
            finally
            {
                ClosePrinter();
            }
        }

        /// <summary>
        /// Turns any status other than LIBFPTR_OK into a FiscalCoreException. The message is the
        /// driver's error description, or the numeric error code if the description is empty.
        /// </summary>
        private void CheckError(int status)
        {
            if (status != Fptr.LIBFPTR_OK)
            {
                string error = printer.errorDescription();
                if (!string.IsNullOrEmpty(error))
                {
                    throw new FiscalCoreException(FiscalErrorEnum.GENERAL_ERROR, error)
                    {
                        Tag = Title,
                    };
                }
                else
                {
                    throw new FiscalCoreException(FiscalErrorEnum.GENERAL_ERROR, $"Ошибка запроса {printer.errorCode().ToString()}")
                    {
                        Tag = Title,
                    };
                }
            }
        }

        public override IPrinterRenderer CreateRenderer()
        {
            // Graphic mode, compared ignoring case, renders whole pages as bitmaps. Any other mode
            // renders text.
            return mode.ToLower().Equals("graphic")
                ? new StandardGraphicRenderer(logger, config)
                : new StandardTextRenderer(logger);
        }

        /// <summary>
        /// Reopens the device for each job. It refreshes the widths and starts a non-fiscal
        /// document. Any failure closes the device and is rethrown as GENERAL_ERROR.
        /// </summary>
        public override void BeginPrint()
        {
            qrCounter = 0;
            CheckError(printer.open());
            try
            {
                ReadPrinterData();
                CheckError(printer.beginNonfiscalDocument());
            }
            catch (Exception e)
            {
                ClosePrinter();
                throw new FiscalCoreException(FiscalErrorEnum.GENERAL_ERROR, e.Message)
                {
                    Tag = Title,
                };
            }
        }

        /// <summary>
        /// Crops the image to the printable width and turns it into one byte per pixel, row by row,
        /// with dark pixels as 255 and light pixels as 0. Luminance uses weights 0.3/0.59/0.11. For
        /// example, grey (100,100,100) gives 100, which is below 127, so the byte is 255. Grey
        /// (200,200,200) gives 0.
        /// </summary>
        private byte[] BitmapToPixels(BitmapWrapper image, out int width)
        {
            width = Math.Min(image.Width, printWidth);
            var pixels = new byte[width * image.Height];
            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    var px = image.GetPixel(x, y);
                    pixels[y * width + x] = (int)(px.R * 0.3 + px.G * 0.59 + px.B * 0.11) < 127 ? (byte)255 : (byte)0;
                }
            }
            return pixels;
        }

        public override void Print(BitmapWrapper image)
        {
            var pixels = BitmapToPixels(image, out var width);
            // Passes the pixel buffer and the cropped width, not the original image width, to the
            // driver.
            printer.setParam(65757, pixels);
            printer.setParam(65584, width);
            CheckError(printer.printPixelBuffer());
        }

        public override void PrintLine(int fontSize, string line)
        {
            // Trailing spaces are trimmed, and every line is left-aligned.
            printer.setParam(65536, line.TrimEnd());
            printer.setParam(Fptr.LIBFPTR_PARAM_ALIGNMENT, Fptr.LIBFPTR_ALIGNMENT_LEFT);
            switch (fontSize)
            {
                // Font sizes 2 and 3 print double width and double height. Any other size prints
                // normally.
                case 2:
                case 3:
                    printer.setParam(Fptr.LIBFPTR_PARAM_FONT_DOUBLE_WIDTH, true);
                    printer.setParam(Fptr.LIBFPTR_PARAM_FONT_DOUBLE_HEIGHT, true);
                    break;
            }
            // While a QR is pending, an extra driver parameter is set on the line.
            if (qrCounter > 0)
            {
                printer.setParam(65714, 3u);
            }
            CheckError(printer.printText());
            if (qrCounter > 0)
            {
                // The deferred QR is printed right after the line that brings the counter to zero.
                // For example, one PrintQR call followed by PrintLine prints the text and then the
                // QR.
                qrCounter--;
                if (qrCounter == 0)
                {
                    PrintQrInternal();
                }
            }
        }

        /// <summary>
        /// With overlay support the QR is deferred until the next text lines have been printed.
        /// Without it, the QR is printed at once.
        /// </summary>
        public override void PrintQR(int align, string qr)
        {
            currentQrAlign = align;
            currentQr = qr;
            if (supportsQROverlay)
            {
                qrCounter++;
            }
            else
            {
                PrintQrInternal();
            }
        }

        public override void PrintBarcode(int align, string data)
        {
            printer.setParam(65576, data);
            printer.setParam(65577, 6u);
            printer.setParam(65574, 3u);
            // Alignment values other than 0, 1 and 2 set no alignment parameter.
            switch (align)
            {
                case 0:
                    printer.setParam(Fptr.LIBFPTR_PARAM_ALIGNMENT, Fptr.LIBFPTR_ALIGNMENT_LEFT);
                    break;
                case 1:
                    printer.setParam(Fptr.LIBFPTR_PARAM_ALIGNMENT, Fptr.LIBFPTR_ALIGNMENT_CENTER);
                    break;
                case 2:
                    printer.setParam(Fptr.LIBFPTR_PARAM_ALIGNMENT, Fptr.LIBFPTR_ALIGNMENT_RIGHT);
                    break;
            }
            CheckError(printer.printBarcode());
        }

        public override void QueryData()
        {
        }

        /// <summary>
        /// Sets isReady from whether the device is open, then reads the line width in characters
        /// and the printable pixel width. A failure closes the device before the exception is
        /// rethrown.
        /// </summary>
        private void ReadPrinterData()
        {
            try
            {
                isReady = printer.isOpened();
                printer.setParam(65587, 0u);
                CheckError(printer.queryData());
                maxChars = (int)printer.getParamInt(65601);
                printWidth = (int)printer.getParamInt(65602);
            }
            catch
            {
                ClosePrinter();
                throw;
            }
        }

        /// <summary>
        /// Works on its own connection. Stored pictures are always cleared first. A new cliché is
        /// uploaded only when a logo is given and the mode is not exactly "graphic", so passing
        /// null just clears them.
        /// </summary>
        public override void UploadLogo(BitmapWrapper logo)
        {
            CheckError(printer.open());
            try
            {
                CheckError(printer.clearPictures());
                if (logo != null && !mode.Equals("graphic"))
                {
                    var pixels = BitmapToPixels(logo, out var width);
                    printer.setParam(65757, pixels);
                    printer.setParam(65584, width);
                    CheckError(printer.uploadPixelBufferCliche());
                }
            }
            finally
            {
                ClosePrinter();
            }
        }
        /// <summary>
        /// Prints nothing itself. It returns false in graphic mode (ignoring case) and true
        /// otherwise.
        /// </summary>
        public override bool PrintLogo(BitmapWrapper logo)
        {
            return !mode.ToLower().Equals("graphic");
        }

        /// <summary>
        /// Prints the stored QR with the stored alignment, in the same way as PrintBarcode but with
        /// a different barcode type value.
        /// </summary>
        private void PrintQrInternal()
        {
            printer.setParam(65576, currentQr);
            printer.setParam(65577, 11u);
            printer.setParam(65574, 3u);
            switch (currentQrAlign)
            {
                case 0:
                    printer.setParam(Fptr.LIBFPTR_PARAM_ALIGNMENT, Fptr.LIBFPTR_ALIGNMENT_LEFT);
                    break;
                case 1:
                    printer.setParam(Fptr.LIBFPTR_PARAM_ALIGNMENT, Fptr.LIBFPTR_ALIGNMENT_CENTER);
                    break;
                case 2:
                    printer.setParam(Fptr.LIBFPTR_PARAM_ALIGNMENT, Fptr.LIBFPTR_ALIGNMENT_RIGHT);
                    break;
            }
            CheckError(printer.printBarcode());
        }

        public override void EndPrint(bool error)
        {
            // If the job still has a pending QR because too few lines followed it, the QR is
            // printed before the document is closed. The device is closed even when it was not
            // open.
            if (printer.isOpened())
            {
                if (qrCounter > 0)
                {
                    PrintQrInternal();
                }
                printer.setParam(65721, false);
                CheckError(printer.endNonfiscalDocument());
            }
            ClosePrinter();
        }

        public void OpenCashDrawer()
        {
            // Opens the device only when it is closed, and closes only what it opened itself. This
            // lets the drawer be opened during a print job as well as outside one.
            bool isClosed = !printer.isOpened();
            if (isClosed)
            {
                CheckError(printer.open());
            }
            try
            {
                printer.setParam(65553, 100u);
                printer.setParam(65554, 100u);
                printer.setParam(65555, 10u);
                CheckError(printer.openDrawer());
            }
            finally
            {
                if (isClosed)
                {
                    ClosePrinter();
                }
            }
        }

        /// <summary>
        /// Exceptions from closing are swallowed, so this can run from catch and finally blocks
        /// without replacing the exception already being handled.
        /// </summary>
        private void ClosePrinter()
        {
            try
            {
                if (printer.isOpened())
                {
                    printer.close();
                }
            }
            catch (Exception)
            {
                //nothing
            }
        }

        public override void Dispose()
        {
            ClosePrinter();
        }

    }
}

/*
 * Prints receipt bitmaps on an installed Windows printer, either as raw ESC/POS images or through
 * a System.Drawing PrintDocument job. In the PrintDocument path, BeginPrint starts the job on a
 * background task. That task's QueryPageSettings handler blocks on nextPageEvent until Print or
 * EndPrint hands over a page. PrintPage then draws the held image, disposes it and signals
 * pagePrintedEvent. Each Print call releases the previously held image before storing the new one,
 * so pages go out one call late and EndPrint flushes the last one. Errors from the job are kept in
 * lastException and rethrown on the caller's thread.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Commons.Utils;
using Commons.Utils.Graphics;
using ESC_POS_USB_NET.Printer;
using FiscalCore.Core.DTO;
using Newtonsoft.Json.Linq;

namespace FiscalCore.Core.Printer.Hardware.Windows
{
	public class GenericWindowsPrinter : BasePrinter, ICashDrawerPrinter
	{
		/// <summary>
		/// Fixed page height in pixels. ESC/POS mode uses it as the page height, and PrintDocument
		/// mode uses it as the lower bound.
		/// </summary>
		private const int BITMAP_HEIGHT = 1000;
		private const int LOGO_HEIGHT = 900;

		private readonly ILogger logger;

		/// <summary>
		/// Set by Print or EndPrint to let the print thread take one page. Because it auto-resets,
		/// each Set releases exactly one waiting handler.
		/// </summary>
		private readonly AutoResetEvent nextPageEvent;
		/// <summary>
		/// Set by the print thread after a page is drawn, a job is cancelled, or printing fails.
		/// This lets the waiting caller continue.
		/// </summary>
		private readonly AutoResetEvent pagePrintedEvent;

		private PrintDocument printDocument;
		private ESC_POS_USB_NET.Printer.Printer escPosPrinter;

		/// <summary>
		/// The page waiting to be printed. Print writes it on the caller's thread, and PrintPage
		/// reads and clears it on the print thread. The two events order these accesses.
		/// </summary>
		private BitmapWrapper currentImage;
		private Exception lastException;

		private readonly string printerName;
		private readonly float? contrast;
		/// <summary>
		/// Screen DPI, read once in the constructor. dpiK is this value divided by printer DPI and
		/// scales drawing between the two.
		/// </summary>
		private readonly float screenDPI;
		private readonly int? paperWidth;
		private readonly bool useEscPos;

		private string logTag;
		private int printWidth;
		private int printHeight;
		private float dpiK;

		public GenericWindowsPrinter() { }

		public GenericWindowsPrinter(ILogger logger, ILogoService logoService, JObject config) : base(logger, logoService, config)
		{
			this.logger = logger;
			logger.Log(Class, "Initializing windows printer");

			printerName = config.getString("printerName");
			if (config.ContainsKey("printerContrast"))
				contrast = (float)Convert.ToDouble(config.getAny("printerContrast"));
			if (config.ContainsKey("paperWidthMm"))
				paperWidth = config.getInt("paperWidthMm");

			// A Graphics object for a zero window handle refers to the screen, so DpiX here is the
			// display resolution.
			using (var graphics = Graphics.FromHwnd(IntPtr.Zero))
			{
				screenDPI = graphics.DpiX;
			}

			if(config.ContainsKey("useEscPos"))
				useEscPos = config.getBool("useEscPos");
			if(config.ContainsKey("endDelay"))
				endDelay = config.getInt("endDelay");

			nextPageEvent = new AutoResetEvent(false);
			pagePrintedEvent = new AutoResetEvent(false);
		}

		public override string Class => "windows_generic";
		public override string Title => printerName;

		/// <summary>
		/// Caps the reported width at 1200 pixels, however wide the driver's paper is.
		/// </summary>
		public override int PrintWidth => Math.Min(1200, printWidth);
		public override int PrintHeight => printHeight;
		/// <summary>
		/// The logo height is capped at 900 pixels or PrintHeight minus 100, then scaled from 203
		/// DPI. For example, PrintHeight 1000 and DpiY 300 give min(900, 900) * 300 / 203 = 1330.
		/// </summary>
		public override int LogoHeight => (int) (Math.Min(LOGO_HEIGHT, PrintHeight - 100) * DpiY / 203d);
		public override int DpiX => dpiX;
		public override int DpiY => dpiY;
		public override bool IsReady => true;

		public override BasePrinter Create(ILogger logger, ILogoService logoService, JObject config) => new GenericWindowsPrinter(logger, logoService, config);

		public override IPrinterRenderer CreateRenderer() => new StandardGraphicRenderer(logger, config);

		/// <summary>
		/// Only an exact, case-sensitive name match among installed printers selects the printer.
		/// logTag is assigned only here, so it stays null if Initialize is skipped.
		/// </summary>
		public override void Initialize()
		{
			if (string.IsNullOrEmpty(printerName))
				throw new FiscalCoreException(FiscalErrorEnum.ITEM_NOT_FOUND, "Windows принтер не настроен");

			foreach (var p in PrinterSettings.InstalledPrinters)
			{
				if (!p.Equals(printerName))
					continue;

				logTag = printerName;
				logger.Log(logTag, $"Selected printer {p}");
				return;
			}
			throw new FiscalCoreException(FiscalErrorEnum.ITEM_NOT_FOUND, $"Принтер {printerName} не найден");
		}

		public override void QueryData()
		{
			UpdatePrinterState();
		}

		public void UpdatePrinterState()
		{
			using (var printdoc = new PrintDocument())
			{
				printdoc.PrinterSettings.PrinterName = printerName;
				printdoc.OriginAtMargins = false; // для всех принтеров чтобы бита бумага выходила в бит бумагу
				SetPrinterSettings(printdoc);
			}
		}

		private void SetPrinterSettings(PrintDocument pd)
		{
			PageSettings pageSettings = pd.PrinterSettings.DefaultPageSettings;

			// Reads resolution and size from the driver's default page. If the driver reports no Y
			// resolution, X is used for both.
			dpiX = pageSettings.PrinterResolution.X;
			dpiY = pageSettings.PrinterResolution.Y;
			if (dpiY <= 0)
				dpiY = dpiX;

			dpiK = screenDPI / dpiX;
			// paperWidthMm takes precedence over the driver's paper width, which is in hundredths
			// of an inch. For example, 80 mm at 203 DPI gives (int)(203 * 3.1496) = 639, and a
			// width of 315 gives (int)(3.15 * 203) = 639.
			printWidth = paperWidth != null
					? (int)(dpiX * (paperWidth.Value / 25.4f))
					: (int)((pageSettings.PaperSize.Width / 100d) * dpiX);
			// In PrintDocument mode the height comes from the paper height scaled by dpiK, with a
			// minimum of BITMAP_HEIGHT. For example, a height of 1100 with dpiK = 96 / 203 gives
			// 1090 / 0.4729 ≈ 2304.
			printHeight = useEscPos ? BITMAP_HEIGHT : Math.Max(BITMAP_HEIGHT, (int)((pageSettings.PaperSize.Height - 10) / dpiK));

			Console.WriteLine($"Printer settings: {printWidth}, {printHeight}, {dpiX}, {dpiY}");
		}


		public override void BeginPrint()
		{
			if (useEscPos)
			{
				// Refreshes DPI and width so that PrintWidth matches the printer before any images
				// are queued.
				UpdatePrinterState();
				escPosPrinter = new ESC_POS_USB_NET.Printer.Printer(printerName, "IBM860");
				escPosPrinter.Clear();
				escPosPrinter.NormalWidth();
				escPosPrinter.NormalLineHeight();
			}
			else
			{
				printDocument = new PrintDocument
				{
					OriginAtMargins = false, // для всех принтеров чтобы бита бумага выходила в бит бумагу
					PrintController = new StandardPrintController(),
				};
				printDocument.PrinterSettings.PrinterName = printerName;

				SetPrinterSettings(printDocument);
				// Clears leftover signals from an earlier job so that no page is released or
				// acknowledged early.
				nextPageEvent.Reset();
				pagePrintedEvent.Reset();
				lastException = null;

				printDocument.QueryPageSettings += (object sender, System.Drawing.Printing.QueryPageSettingsEventArgs e) =>
				{
					// Blocks the print thread until a page or the end of the job is offered. If
					// the printer was disposed meanwhile, the handler returns without touching the
					// page.
					if (!nextPageEvent.WaitOne() || disposed)
					{
						return;
					}
					if (currentImage == null)
					{
						// EndPrint came with no page held, so the job is cancelled.
						e.Cancel = true;
						pagePrintedEvent.Set();
						return;
					}
					// The page height is set to the image height so the paper length follows the
					// receipt. The width stays at the driver default.
					e.PageSettings.PaperSize = new System.Drawing.Printing.PaperSize("Custom", printDocument.DefaultPageSettings.PaperSize.Width, currentImage.Height);
				};

				printDocument.PrintPage += (object sender, PrintPageEventArgs args) =>
				{
					try
					{
						// A contrast above 1 applies a gamma. A contrast of 1 or below adds g = 1
						// - contrast to each colour channel through the matrix's translation row.
						// For example, 0.7 adds 0.3 and lightens the image, and the 0.01 floor
						// caps the shift at 0.99.
						if (contrast != null)
						{
							var cont = Math.Max(0.01f, contrast.Value);
							using (var imgAttribute = new ImageAttributes())
							{
								imgAttribute.ClearColorMatrix();
								if (cont > 1)
								{
									imgAttribute.SetGamma(cont, ColorAdjustType.Bitmap);
								}
								else
								{
									float r = 1;
									float g = (1 - cont) / 1F;
									float[][] colorMatrixElements = {
									new float[] {r,  0,  0,  0, 0}, // red
									new float[] {0,  r,  0,  0, 0}, // green
									new float[] {0,  0,  r,  0, 0}, // blue
									new float[] {0,  0,  0,  1, 0}, // alpha
									new float[] {g, g, g, 1,1}
								};

									imgAttribute.SetColorMatrix(new ColorMatrix(colorMatrixElements), ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
								}

								// The source rectangle is the image size divided by dpiK, drawn
								// into a destination the size of the image.
								args.Graphics.DrawImage(ToWindowsBitmap(currentImage),
									new Rectangle(0, 0, currentImage.Width, currentImage.Height),
									0, 0, (int)(currentImage.Width / dpiK), (int)(currentImage.Height / dpiK), GraphicsUnit.Pixel,
									imgAttribute);
							}

						}
						else
						{
							// Without a contrast setting, the bitmap is drawn at its own
							// resolution, which ToWindowsBitmap copies from the wrapper.
							args.Graphics.DrawImageUnscaled(ToWindowsBitmap(currentImage), 0, 0);
						}
					}
					finally
					{
						// Runs even if drawing throws, so the next Print or EndPrint sees no held
						// page.
						currentImage?.Dispose();
						currentImage = null;
					}
					// HasMorePages stays true until EndPrint sets isEnding, so one job spans all
					// pages of the receipt.
					args.HasMorePages = !isEnding;
					pagePrintedEvent.Set();
				};

				// PrintDocument.Print blocks inside the event handlers until pages arrive, so it
				// runs on a separate task.
				Task.Run(() =>
				{
					try
					{
						printDocument.Print();
					}
					catch (Exception ex)
					{
						// The error is stored and the event is set so that a Print or EndPrint
						// waiting on pagePrintedEvent wakes up and rethrows it.
						lastException = new FiscalCoreException(FiscalErrorEnum.PRINTING_ERROR, ex.Message) { Tag = logTag };
						pagePrintedEvent.Set();
					}
				});
			}
		}

		public override void Print(BitmapWrapper image)
		{
			// In ESC/POS mode the image is added to the library's document and is only sent in
			// EndPrint.
			if (useEscPos)
				escPosPrinter.Image(ToWindowsBitmap(image));
			else
			{
				// The first page is only stored. Later calls first hand the held page to the print
				// thread and wait until it is drawn.
				if (currentImage != null)
				{
					nextPageEvent.Set();
					pagePrintedEvent.WaitOne();
					if (lastException != null)
						throw lastException;
				}

				currentImage = new BitmapWrapper(image);
				currentImage.SetResolution(image.HorizontalResolution, image.VerticalResolution);
			}
		}

		/// <summary>
		/// Converts by saving the wrapper as PNG into memory and loading that stream as a
		/// System.Drawing bitmap. The source resolution is reapplied to the result.
		/// </summary>
		private System.Drawing.Bitmap ToWindowsBitmap(BitmapWrapper image)
		{
			using (var stream = new MemoryStream())
			{
				image.Save(stream, global::Commons.Utils.Graphics.ImageFormat.Png);
				stream.Seek(0, SeekOrigin.Begin);
				var b = (System.Drawing.Bitmap)System.Drawing.Bitmap.FromStream(stream);
				b.SetResolution(image.HorizontalResolution, image.VerticalResolution);
				return b;
			}
		}

		public override void EndPrint(bool error)
		{
			// In ESC/POS mode the buffered images are sent first. After a wait of endDelay
			// milliseconds (400 unless configured), a partial cut goes out as a separate document.
			if (useEscPos)
			{
				escPosPrinter.PrintDocument();
				if (endDelay > 0)
					Thread.Sleep(endDelay);
				escPosPrinter.Clear();
				escPosPrinter.PartialPaperCut();
				escPosPrinter.PrintDocument();
			}
			else
			{
				try
				{
					// With isEnding set, the last PrintPage reports no more pages. If no page is
					// held, QueryPageSettings cancels the job instead.
					isEnding = true;
					// When the job has already failed, there is no wait, and the stored error is
					// thrown below.
					if (lastException == null)
					{
						nextPageEvent.Set();
						pagePrintedEvent.WaitOne();
					}

					if (lastException != null)
						throw lastException;
				}
				finally
				{
					// The document is disposed and isEnding is reset even when an error is
					// rethrown, ready for the next BeginPrint.
					printDocument.Dispose();
					isEnding = false;
				}
			}
		}

		/// <summary>
		/// Reports the names of all installed Windows printers under a "printers" array.
		/// </summary>
		public override PrinterInfoDTO GetPrintersInfo()
		{
			var list = new JArray();
			foreach (var p in PrinterSettings.InstalledPrinters)
			{
				list.Add(new JObject { ["name"] = (string)p });
			}
			return new PrinterInfoDTO(this, new JObject { ["printers"] = list });
		}

		/// <summary>
		/// Sends the drawer command through ESC/POS whether or not useEscPos is set, using a new
		/// printer object each time.
		/// </summary>
		public void OpenCashDrawer()
		{
			var printer = new ESC_POS_USB_NET.Printer.Printer(printerName, "IBM860");
			printer.OpenDrawer();
			printer.PrintDocument();
		}

		private bool disposed;
		private int logoHeight;
		private bool isEnding;
		private int endDelay = 400;
		private int dpiX;
		private int dpiY;

		/// <summary>
		/// disposed is set before the events are disposed, so a handler that wakes afterwards
		/// returns early.
		/// </summary>
		public override void Dispose()
		{
			disposed = true;
			nextPageEvent?.Dispose();
			pagePrintedEvent?.Dispose();
		}
	}
}

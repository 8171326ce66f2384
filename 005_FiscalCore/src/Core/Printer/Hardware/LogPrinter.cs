/*
 * Collects the text lines, QR payloads and barcode data of one print job in a string buffer and
 * writes them to the log as one entry, with no hardware involved. BeginPrint clears the buffer and
 * each print call appends one line. EndPrint logs the buffer only when the job ended without
 * error. Bitmaps are dropped.
 */
using Commons.Utils;
using Commons.Utils.Graphics;
using FiscalCore.Core.DTO;
using FiscalCore.Core.Printer.Templates;
using Newtonsoft.Json.Linq;
using System;

namespace FiscalCore.Core.Printer.Hardware
{
	public class LogPrinter : BaseTextPrinter
	{
		/// <summary>
		/// Kept between jobs. After EndPrint it still holds the last job's text until the next
		/// BeginPrint clears it.
		/// </summary>
		private readonly System.Text.StringBuilder buffer = new System.Text.StringBuilder();

		public LogPrinter() { }
		public LogPrinter(ILogger logger, ILogoService logoService, JObject config) : base(logger, logoService, config) { }

		public override string Class => "log";
		public override string Title => "LogPrinter";
		public override int PrintWidth => 576;
		public override int PrintHeight => 100;
		public override int DpiX => 203;
		public override int DpiY => 203;
		public override bool IsReady => true;
		public override int MaxChars => 48;

		public override bool SupportsQROverlay => false;

		public override BasePrinter Create(ILogger logger, ILogoService logoService, JObject config) => new LogPrinter(logger, logoService, config);

		public override void Initialize() { }

		public override IPrinterRenderer CreateRenderer() => new StandardTextRenderer(logger);

		public override void BeginPrint()
		{
			buffer.Clear();
		}

		public override void Print(BitmapWrapper image)
		{
		}

		public override void PrintLine(int fontSize, string line)
		{
			buffer.AppendLine(line);
		}

		public override void PrintQR(int align, string qr)
		{
			buffer.AppendLine(qr);
		}
		public override void PrintBarcode(int align, string data)
		{
			buffer.AppendLine(data);
		}

		protected override int GetPrinterFontSize(int fontSize) => 1;


		public override void EndPrint(bool error)
		{
			if(!error)
				Log($"{Environment.NewLine}{buffer}");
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

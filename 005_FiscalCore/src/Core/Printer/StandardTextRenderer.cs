/*
 * Renders receipt rows for printers with a native text mode. Instead of drawing pixels, it
 * forwards each block to the BaseTextPrinter's own commands. BeginPrinting must run first to store
 * the printer; both it and GetMaxChars reject printers that are not BaseTextPrinter by throwing
 * FiscalCoreException. The character capacity is whatever the printer reports, and SetPrintOptions
 * has no effect here.
 */
using Commons.Utils;
using Commons.Utils.Graphics;
using FiscalCore.Core.Printer.Receipts;
using FiscalCore.Core.Printer.Templates.Blocks;
using System.Collections.Generic;

namespace FiscalCore.Core.Printer
{
	public class StandardTextRenderer : ITextRenderer
    {
		private readonly ILogger logger;

		private BaseTextPrinter printer;

		public StandardTextRenderer(ILogger logger)
		{
			this.logger = logger;
		}

        public int GetMaxChars(BasePrinter printer)
        {
            if(!(printer is BaseTextPrinter))
				throw new FiscalCoreException(FiscalErrorEnum.InvalidOperation, "Принтер не поддерживает текстовый режим");
            return ((BaseTextPrinter)printer).MaxChars;
		}

        public void SetPrintOptions(PrintOutput output)
        {
            // Не поддерживается
        }

        public void BeginPrinting(BasePrinter printer)
        {
            if (!(printer is BaseTextPrinter))
                throw new FiscalCoreException(FiscalErrorEnum.InvalidOperation, "Принтер не поддерживает текстовый режим");
            this.printer = (BaseTextPrinter)printer;
			printer.BeginPrint();
        }

        public void PrintRows(List<PrintRow> rows, PrintData printData)
        {
			foreach (PrintRow row in rows)
			{
				for (int i = 0; i < row.Children.Count; i++)
				{
					PrintBlock block = row.Children[i];
					// Only the last block of a row is flagged as ending the line, so earlier
					// blocks stay on the same printed line.
					PrintBlock(block, i == row.Children.Count - 1);
				}
			}
		}

		private void PrintBlock(PrintBlock block, bool fullLine)
		{
			switch (block.Type)
			{
				case PrintBlockType.TEXT:
					// Right-aligned text always ends the line, even when it is not the last block.
					this.printer.PrintText(block.Align, block.FontSize, block.Text, fullLine || block.Align == 2);
					break;

				case PrintBlockType.LOGO:
					// The default logo is used only when the printer says it can print it; with no
					// logo the block prints nothing.
					BitmapWrapper logo = this.printer.Logo ?? (this.printer.CanPrintDefaultLogo ? this.printer.DefaultLogo : null);
					if (logo != null)
					{
                        int dpiX = this.printer.DpiX;
                        int dpiY = this.printer.DpiY;
                        if (dpiX > 0 && dpiY > 0)
                        {
                            logo.SetResolution(dpiX, dpiY);
                        }

                        this.printer.PrintLogo(logo);
					}
					break;

				case PrintBlockType.BITMAP:
					var bitmap = block.Bitmap;

					int _dpiX = this.printer.DpiX;
                    int _dpiY = this.printer.DpiY;
                    if (_dpiX > 0 && _dpiY > 0)
                    {
						bitmap.SetResolution(_dpiX, _dpiY);
                    }

                    // The bitmap is disposed after printing whether or not Print succeeds;
                    // exceptions from disposing it are ignored.
                    try
					{
                        this.printer.Print(bitmap);
					}
					finally
					{
						try
						{
							bitmap.Dispose();
						}
						catch { }
					}
                    break;
                case PrintBlockType.LINE:
					this.printer.PrintSeparator();
					break;

				case PrintBlockType.QR:
					this.printer.PrintQR(block.Align, block.Qr);
					break;

				case PrintBlockType.BARCODE:
					this.printer.PrintBarcode(block.Align, block.Qr);
					break;
			}
		}

		public void EndPrinting(bool error)
		{
			// Does nothing when BeginPrinting never stored a printer.
			this.printer?.EndPrint(error);
		}

		public void Dispose()
		{
		}
    }
}

/*
 * Renders print rows for a printer. It reports the printer's maximum characters per line and takes
 * print options. PrintRows calls sit between BeginPrinting and EndPrinting, and EndPrinting is
 * told whether an error occurred.
 */
using System;
using System.Collections.Generic;
using FiscalCore.Core.Printer.Receipts;
using FiscalCore.Core.Printer.Templates.Blocks;

namespace FiscalCore.Core.Printer {
  public interface IPrinterRenderer : IDisposable {
    int GetMaxChars(BasePrinter printer);
    void SetPrintOptions(PrintOutput output);
    void BeginPrinting(BasePrinter printer);
    void PrintRows(List<PrintRow> rows, PrintData data);
    void EndPrinting(bool error);
  }
}

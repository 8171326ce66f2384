/*
 * Implemented by printers that can open a cash drawer.
 */
namespace FiscalCore.Core.Printer.Hardware {
  public interface ICashDrawerPrinter {
    void OpenCashDrawer();
  }
}

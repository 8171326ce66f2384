/*
 * Kinds of blocks a print template can hold, including NONE.
 */
namespace FiscalCore.Core.Printer.Templates.Blocks {
  public enum PrintBlockType {
    COMPLEX,
    TEXT,
    BITMAP,
    LOGO,
    LINE,
    QR,
    BARCODE,
    NONE
  }
}

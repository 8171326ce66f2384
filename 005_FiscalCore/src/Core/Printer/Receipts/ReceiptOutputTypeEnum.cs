namespace FiscalCore.Core.Printer.Receipts {
  /// <summary>
  /// Receipt output target: paper, bitmaps, HTML or PDF, or None.
  /// </summary>
  public enum ReceiptOutputTypeEnum {
    None,
    Paper,
    Bitmaps,
    Html,
    Pdf
  }
}

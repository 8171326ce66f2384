namespace FiscalCore.Core.Printer.Receipts {
  /// <summary>
  /// Receipt output target: paper, bitmaps, HTML or PDF, or None.
  /// </summary>
  public enum ReceiptOutputTypeEnum {
    None,
    Paper,
    Bitmaps,
    Html,
    Pdf,
    // Old name of Paper (the hardware printer); declared last so Paper stays the written name.
    Serial = Paper
  }
}

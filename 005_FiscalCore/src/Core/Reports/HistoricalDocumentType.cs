namespace FiscalCore.Core.Reports {
  /// <summary>
  /// Document kinds kept in history; NONE is the default value.
  /// </summary>
  public enum HistoricalDocumentType {
    NONE,
    OPEN_SHIFT_REPORT,
    CLOSE_SHIFT_REPORT,
    DEPOSIT,
    WITHDRAWAL,
    SALE,
    SALE_RETURN,
    PURCHASE,
    PURCHASE_RETURN
  }
}

namespace FiscalCore.Core.Reports {
  /// <summary>
  /// Document kinds kept in history; NONE is the default value. SIMPLE_FN, EXTENDED_FN,
  /// CORRECTION_FN and BSO are the receipt kinds of an older naming that the cashier report
  /// still lists; they take the values of the four receipt kinds, so that report counts every
  /// receipt.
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
    PURCHASE_RETURN,
    SIMPLE_FN = SALE,
    EXTENDED_FN = SALE_RETURN,
    CORRECTION_FN = PURCHASE,
    BSO = PURCHASE_RETURN
  }
}

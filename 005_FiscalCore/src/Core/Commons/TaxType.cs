namespace FiscalCore.Core.Commons {
  /// <summary>
  /// The two tax kinds, matching BillItem's VAT and ST rate pair.
  /// </summary>
  public enum TaxType {
    VAT,
    ST,
    // Older name of ST (sales tax, НСП), used by the smart-card engine.
    SALE_TAX = ST
  }
}

namespace FiscalCore.Core.Commons {
  /// <summary>
  /// The two tax kinds, matching BillItem's VAT and ST rate pair.
  /// </summary>
  public enum TaxType {
    VAT,
    ST
  }
}

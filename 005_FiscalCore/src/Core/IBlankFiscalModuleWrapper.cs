namespace FiscalCore.Core {
  /// <summary>
  /// Marks the test engine (BLANK): default tax rates are zero without reference lists, backups
  /// skip it, return receipts accept any source FM number, and it can register from an
  /// activation code.
  /// </summary>
  public interface IBlankFiscalModuleWrapper {
  }
}

// Older names of the pay-type enum: PayTypeEnum (MoySklad), PaymentTypeEnum (SectionCounter).
global using PayTypeEnum = global::FiscalCore.Core.Bills.PayType;
global using PaymentTypeEnum = global::FiscalCore.Core.Bills.PayType;

namespace FiscalCore.Core.Bills {
  /// <summary>
  /// Payment type, the number kept in PayItem.PayType and in section counters, named by
  /// FiscalCore.GetPayName: 0 cash, 1 cashless, 2 prepaid, 3 postpaid.
  /// </summary>
  public enum PayType {
    CASH,
    CASHLESS,
    PREPAID,
    POSTPAID,

    CARD = CASHLESS,
    ADVANCE = PREPAID,
    Cash = CASH,
    Cashless = CASHLESS
  }
}

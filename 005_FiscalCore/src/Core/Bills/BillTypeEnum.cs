// DocRecTypes is the older name of the receipt-type enum (Bill).
global using DocRecTypes = global::FiscalCore.Core.Bills.BillTypeEnum;

namespace FiscalCore.Core.Bills {
  /// <summary>
  /// Receipt type, the number kept in Bill.RecType: 1 sale, 2 sale return, 3 purchase,
  /// 4 purchase return (StringsHelper.GetRecType).
  /// </summary>
  public enum BillTypeEnum {
    INCOME = 1,
    INCOME_RETURN = 2,
    RET_EXRECEIPT = 4,

    RET_RECEIPT = INCOME_RETURN
  }

  /// <summary>
  /// Receipt types as int constants, for comparing with Bill.RecType directly (VendotekService).
  /// </summary>
  public static class BillType {
    public const int POSITIVE_RETURN = (int)BillTypeEnum.INCOME_RETURN;
  }
}

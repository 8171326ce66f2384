/*
 * Holds one payment line of a bill. It has an amount parsed by Helper.createMoney, a pay type from
 * 0 to 3 mapped to a Russian label, a display text, and a section counter taken from the module's
 * SectionCounterWrapper. Only the total changes after construction, through Add.
 */
using System.Numerics;
using Commons.Utils;
using FiscalCore.Core.Counters;
using FiscalCore.Core.DTO;

namespace FiscalCore.Core.Bills {
  public class PayItem {
    private readonly Bill bill;
    private readonly int payType;
    private readonly SectionCounter sectionCounter;
    private readonly string originalItemText;
    private readonly string itemType;
    private readonly string itemText;
    private readonly int? section;
    private readonly bool paid;
    private BigInteger total;

    public PayItem(Bill bill, int payType, string itemText, string total, int? section, bool paid) {
      this.payType = payType;
      this.section = section;
      this.bill = bill;
      this.total = Helper.createMoney(total);

      // With a section number, the counter is looked up by section and pay type; without one, it
      // is looked up by the raw item text, before the label fallback below.
      if (section != null)
        sectionCounter = bill.FiscalModule.SectionCounterWrapper.Get((int)section, payType);
      else
        sectionCounter = bill.FiscalModule.SectionCounterWrapper.TryGetByName(itemText);

      originalItemText = itemText;

      // An unsupported pay type throws here, so a constructed item always passes the same 0 to 3
      // range that Validate checks.
      switch (payType) {
        case 0:
          itemType = "НАЛИЧНЫМИ";
          break;
        case 1:
          itemType = "БЕЗНАЛИЧНЫМИ";
          break;
        case 2:
          itemType = "ПРЕДОПЛАТА";
          break;
        case 3:
          itemType = "ПОСТОПЛАТА";
          break;
        default:
          throw new FiscalCoreException(FiscalErrorEnum.INVALID_PARAMETER, $"Неподдерживаемый способ оплаты: {payType}");
      }

      // An empty text falls back to the type label; OriginalItemText still holds the value that
      // was passed, which may be null or empty.
      if (string.IsNullOrEmpty(itemText))
        itemText = itemType;
      this.itemText = itemText;
      this.paid = paid;
    }

    public Bill Bill => bill;
    public int PayType => payType;
    public int? Section => section;
    public string OriginalItemText => originalItemText;
    public string ItemText => itemText;
    public string ItemType => itemType;
    public string ItemName => itemText;
    public BigInteger Total => total;
    public decimal TotalMoney => Total.toMoneyDecimal();
    public SectionCounter SectionCounter => sectionCounter;
    public bool Paid => paid;

    public void Add(string amount) {
      total += Helper.createMoney(amount);
    }

    public void Validate(BaseFiscalModuleWrapper fiscalModule, RegistrationData registrationData) {
      if (payType < 0 || payType > 3)
        throw new FiscalCoreException(FiscalErrorEnum.INVALID_PARAMETER, "Неподдерживаемый тип оплаты: " + payType);
    }
  }
}

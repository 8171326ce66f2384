/*
 * Turns string inputs from a sale request into one receipt line. It cleans up the name, parses the
 * price, quantity and optional total, and rounds the price to the precision that the module's FFD
 * version allows. From these it works out the line total, the discount or markup, and the VAT and
 * sales-tax amounts contained in that total. All of this happens once in the constructor, and the
 * results are read through getters; only Fiscal has a public setter. Validate checks the finished
 * line later and throws FiscalCoreException on the first broken rule.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Text;
using Commons.Fiscal;
using Commons.Payments;
using Commons.Utils;
using FiscalCore.Core.Commons;
using FiscalCore.Core.DTO;

namespace FiscalCore.Core.Bills {
  public class BillItem {
    private readonly BaseFiscalModuleWrapper fiscalModule;
    private readonly string article;
    private readonly string itemName;
    private readonly decimal quantity;
    /// <summary>
    /// total is the amount actually charged (given or computed), fullTotal is the entered price
    /// times quantity, and calcTotal is the price re-derived from total times quantity.
    /// </summary>
    private readonly BigInteger total;
    private readonly BigInteger calcTotal;
    private readonly BigInteger fullTotal;
    private readonly byte payType;
    private readonly string mark;
    private readonly string section;
    private readonly string unit;
    private readonly byte calcType;
    private readonly BigInteger vatAmount = BigInteger.Zero;
    private readonly BigInteger stAmount = BigInteger.Zero;
    private readonly BigInteger discount = BigInteger.Zero;
    private readonly BigInteger markup = BigInteger.Zero;
    private readonly TaxRate vatRate;
    private readonly TaxRate stRate;
    private decimal price;
    private decimal fullPrice;

    public BillItem(BaseFiscalModuleWrapper fiscalModule, string article, string itemName, string price, string quantity, string total, byte calcType, TaxRate vatRate, TaxRate stRate, byte payType, string mark, string unit, string section, string barcode) {
      this.fiscalModule = fiscalModule;
      this.article = article;
      Barcode = barcode?.Trim();

      // For external modules, a name over 127 UTF-8 bytes is cut to whole characters of at most
      // 123 bytes, then "..." is added. For example, a 70-letter Cyrillic name at 2 bytes per
      // letter (140 bytes) keeps 61 letters (122 bytes), because a 62nd letter would reach 124.
      if (fiscalModule is IExternalFiscalModuleWrapper) {
        itemName = itemName.Trim();
        byte[] bytes = Encoding.UTF8.GetBytes(itemName);
        if (bytes.Length > 127) {
          string str = string.Empty;
          foreach (var ch in itemName) {
            if (Encoding.UTF8.GetBytes(str + ch.ToString()).Length > 123)
              break;
            str += ch.ToString();
          }
          this.itemName = str + "...";
        } else
          this.itemName = itemName;
      } else
        this.itemName = itemName.Trim();

      this.price = Helper.createPriceDecimal(price);
      this.quantity = fiscalModule.ProcessQuantity(Helper.createQuantityDecimal(quantity));
      this.payType = payType;
      this.mark = mark;
      this.section = section;
      if (string.IsNullOrEmpty(unit))
        unit = "шт";
      this.unit = unit;
      // The price is rounded before fullPrice is copied, so FullPrice is the rounded entered
      // price.
      ProcessPrice();
      fullPrice = this.price;

      // With price 1050 and quantity 1.5, calcTotal is 1575; halves round away from zero.
      calcTotal = (BigInteger)Math.Round(this.price * this.quantity, 0, MidpointRounding.AwayFromZero);
      // If a total is given, the price is recomputed as total divided by quantity, rounded again,
      // and calcTotal is redone. For example, price 1000, quantity 3, total 2900 and whole-unit
      // rounding give fullTotal 3000, price 966.67 rounded to 967, and calcTotal 2901.
      if (total != null) {
        fullTotal = calcTotal;
        this.total = Helper.createMoney(total);
        this.price = (decimal)this.total / this.quantity;
        ProcessPrice();
        calcTotal = (BigInteger)Math.Round(this.price * this.quantity, 0, MidpointRounding.AwayFromZero);
      } else {
        this.total = calcTotal;
        this.fullTotal = calcTotal;
      }

      // Only one of markup and discount can end up non-zero. In the example above, discount is
      // 3000 - 2901 = 99. With no given total, both stay zero.
      if (calcTotal > fullTotal)
        markup = calcTotal - fullTotal; else
        discount = fullTotal - calcTotal;

      this.vatRate = vatRate;
      this.stRate = stRate;

      decimal vatRatePercent = 0, stRatePercent = 0;
      if (vatRate != null)
        vatRatePercent = vatRate.RatePercent;

      if (stRate != null)
        stRatePercent = stRate.RatePercent;

      // Both taxes are taken out of calcTotal against a single rounded base. For example,
      // calcTotal 11200 with VAT RatePercent 0.12 and no sales tax gives a base of 10000 and VAT
      // of 1200. Each tax is rounded on its own, so base plus taxes can differ from calcTotal by a
      // unit.
      decimal priceWithoutTax = Math.Round((decimal)calcTotal / (1.0m + vatRatePercent + stRatePercent), 0, MidpointRounding.AwayFromZero);
      if (vatRate != null)
        vatAmount = (BigInteger)Math.Round(priceWithoutTax * vatRatePercent, 0, MidpointRounding.AwayFromZero);

      if (stRate != null)
        stAmount = (BigInteger)Math.Round(priceWithoutTax * stRatePercent, 0, MidpointRounding.AwayFromZero);

      // The calc type is replaced by 7 only when the VAT code is 0, the module's registration has
      // VatFlag set, and its CalcTypes include 7.
      if (vatRate != null && vatRate.Code == 0 && fiscalModule.RegistrationData.VatFlag && fiscalModule.RegistrationData.CalcTypes.Contains((byte)7))
        calcType = 7;


      this.calcType = calcType;
    }

    /// <summary>
    /// For FFD versions above 100 the price keeps four decimals (966.666… becomes 966.6667);
    /// otherwise it is rounded to whole units (967).
    /// </summary>
    private void ProcessPrice() {
      if (fiscalModule.FFDVersion > 100)
        price = Math.Round(price, 4, MidpointRounding.AwayFromZero); else
        price = Math.Round(price, 0, MidpointRounding.AwayFromZero);
    }

    public string ArticleName => article;
    /// <summary>
    /// The UTF-8 bytes are cut at 256, which can split a multi-byte character at the end.
    /// </summary>
    public byte[] Article => Encoding.UTF8.GetBytes(article).Take(256).ToArray();
    public string Section => section;
    public string ItemName => itemName;
    public decimal Price => price;
    public decimal FullPrice => fullPrice;
    public decimal PriceMoney => Price.toMoneyDecimal();
    public decimal Quantity => quantity;
    public BigInteger Total => total;
    public BigInteger FullTotal => fullTotal;
    public decimal TotalMoney => Total.toMoneyDecimal();
    public BigInteger CalcTotal => calcTotal;
    public BigInteger Discount => discount;
    public BigInteger Markup => markup;
    public BigInteger DiscountMarkup => Discount - Markup;
    public byte PayType => payType;
    public string PayTypeName => fiscalModule.FiscalCore.GetPayTypeName(payType);
    public string Mark => mark;
    public byte CalcType => calcType;
    public string CalcTypeName => fiscalModule.FiscalCore.GetCalcTypeName(calcType);
    public TaxRate VatRate => vatRate;
    public TaxRate StRate => stRate;
    public BigInteger VatAmount => vatAmount;
    public BigInteger StAmount => stAmount;
    public string Unit => unit;
    public STLVField Fiscal { get; set; }
    public string Barcode { get; private set; }
    public string Ntin { get; private set; }

    /// <summary>
    /// Checks run in order and stop at the first failure. Zero quantity, price and total pass;
    /// payType values 0 to 4 are accepted.
    /// </summary>
    public void Validate(BaseFiscalModuleWrapper fiscalModule, RegistrationData registrationData) {
      if (string.IsNullOrEmpty(itemName))
        throw new FiscalCoreException(FiscalErrorEnum.INVALID_PARAMETER, "Название товара/услуги не может быть пустым");

      if (vatRate == null)
        throw new FiscalCoreException(FiscalErrorEnum.INVALID_PARAMETER, "Неподдерживаемый код ставки НДС");

      if (stRate == null)
        throw new FiscalCoreException(FiscalErrorEnum.INVALID_PARAMETER, "Неподдерживаемый код ставки НСП");

      if (!fiscalModule.IsValidCalcType(calcType))
        throw new FiscalCoreException(FiscalErrorEnum.INVALID_PARAMETER, "Неподдерживаемый признак расчёта: " + fiscalModule.FiscalCore.GetCalcTypeName(calcType));

      if (!fiscalModule.IsValidCombination(stRate.Code, vatRate.Code, calcType))
        throw new FiscalCoreException(FiscalErrorEnum.INVALID_PARAMETER, $"Неподдерживаемая комбинация ставки НДС {vatRate.Rate}%, НСП {stRate.Rate}% и признака расчёта {fiscalModule.FiscalCore.GetCalcTypeName(calcType)}");

      if (payType > 4)
        throw new FiscalCoreException(FiscalErrorEnum.INVALID_PARAMETER, "Неподдерживаемый признак оплаты: " + fiscalModule.FiscalCore.GetPayTypeName(payType));

      if (quantity < 0)
        throw new FiscalCoreException(FiscalErrorEnum.INVALID_PARAMETER, "Количество не может быть меньше нуля");

      if (price < 0)
        throw new FiscalCoreException(FiscalErrorEnum.INVALID_PARAMETER, "Цена не может быть меньше нуля");

      if (total < 0)
        throw new FiscalCoreException(FiscalErrorEnum.INVALID_PARAMETER, "Сумма по позиции не может быть меньше нуля");
    }

    public InvoiceItem ToInvoiceItem() {
      return new InvoiceItem(ItemName, Price, Quantity, total.toMoneyDecimal(), calcType, article);
    }
  }
}

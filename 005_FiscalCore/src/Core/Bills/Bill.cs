/*
 * Builds one receipt in memory before and after fiscal registration. Callers fill it through
 * AddItem, AddPayItem, AddDiscount and SetOriginalData, then call Validate, PreFinish, and Finish
 * with the fiscal record, or Cancel on abort. Validate checks the totals, the change rules, the
 * return source data and the cash drawer balance. PreFinish charges or refunds the unpaid cashless
 * payments through the module's payment manager. Finish then moves cash in the register, closes
 * the payment, updates the section counters and shows the QR string. Amounts are BigInteger in
 * hundredths: the check limit 99 is reported as 0.99.
 */
using Atol.Drivers10.Fptr;
using Commons;
using Commons.Fiscal;
using Commons.Payments;
using Commons.Utils;
using FiscalCore.Core.Commons;
using FiscalCore.Core.DTO;
using FiscalCore.Core.Printer;
using FiscalCore.Core.Printer.Receipts;
using FiscalCore.RPC.Handlers.Internal;
using FiscalCore.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;

namespace FiscalCore.Core.Bills
{
    /// <summary>
    /// Чек
    /// </summary>
    public class Bill
    {
        /// <summary>
        /// Taken once in the constructor from the module's clock, so it stays fixed however long
        /// the bill is being filled.
        /// </summary>
        readonly DateTime date;
        readonly BaseFiscalModuleWrapper fiscalModule;
        readonly int recType;
        readonly List<BillItem> items = new List<BillItem>();
        readonly List<PayItem> payItems = new List<PayItem>();
        /// <summary>
        /// Source receipt data stays at 0 or empty until SetOriginalData accepts non-zero values;
        /// PreFinish, Finish and Cancel treat an FD number of 0 as a sale.
        /// </summary>
        uint sourceFDNumber = 0;
        string sourceFMNumber = "";
        DateTime sourceDateTime;
        BigInteger sourceTotal;
        bool? sourceIsOffline;
        /// <summary>
        /// Default rates for items added with a null rate: set from the module in the constructor,
        /// and changed only by SetItemTaxMode.
        /// </summary>
        TaxRate vatRate;
        TaxRate stRate;
        /// <summary>
        /// Newline-joined titles gathered by AddDiscount; empty until then, when the properties
        /// below give a fixed default text.
        /// </summary>
        string discountTitle = "";
        string markupTitle = "";

        public bool ShowTaxes { get; set; } = true;

        /// <summary>
        /// Конструктор чека
        /// </summary>
        /// <param name="recType"></param>
        public Bill(BaseFiscalModuleWrapper fiscalModule, int recType, byte? taxSystem)
        {
            this.fiscalModule = fiscalModule;
            this.recType = recType;
            // An explicit tax system wins; a null one falls back to the registration default,
            // which Validate later checks against the allowed systems.
            TaxSystem = taxSystem ?? fiscalModule.RegistrationData.DefaultTaxSystem;
            date = FiscalHelper.Now(fiscalModule, true);
            vatRate = fiscalModule.GetDefaultTaxRate(TaxType.VAT);
            stRate = fiscalModule.GetDefaultTaxRate(TaxType.ST);
        }
        public List<TaxValue> TaxItems { get; set; } = new List<TaxValue>();

        /// <summary>
        /// Модуль ФР
        /// </summary>
        public BaseFiscalModuleWrapper FiscalModule
        {
            get { return fiscalModule; }
        }

        /// <summary>
        /// Дата и время чека
            /// </summary>
            public DateTime Date
        {
            get { return date; }
        }



        /// <summary>
        /// Тип чека
        /// </summary>
        public int RecType
        {
            get { return recType; }
        }

        /// <summary>
        /// Тип налоговой системы
        /// </summary>
        public byte TaxSystem { get; set; }

        /// <summary>
        /// Номер ФД чека-основания
        /// </summary>
        public uint SourceFdNumber
        {
            get { return sourceFDNumber; }
        }

        /// <summary>
        /// Номер ФМ чека-основания
        /// </summary>
        public string SourceFmNumber
        {
            get { return sourceFMNumber; }
        }

        /// <summary>
        /// Дата чека основания
        /// </summary>
        public DateTime SourceDateTime
        {
            get { return sourceDateTime; }
        }

        /// <summary>
        /// Сумма чека основания
        /// </summary>
        public BigInteger SourceTotal
        {
            get { return sourceTotal; }
        }

        /// <summary>
        /// Оффлайн чек основание
        /// </summary>
        public bool SourceIsOffline
        {
            // An unset value reads as false.
            get { return sourceIsOffline ?? false; }
        }
        
        /// <summary>
        /// Проверка, является ли чек возвратом
        /// </summary>
        public bool IsReturn
        {
            // A prepaid or postpaid payment makes any receipt type count as a return. So such pay
            // items must be added before SetOriginalData is called, or it will reject the source
            // numbers.
            get { return recType == (int)DocRecTypes.RET_RECEIPT || recType == (int)DocRecTypes.RET_EXRECEIPT || payItems.Any(p => p.PayType == (int)PayType.PREPAID || p.PayType == (int)PayType.POSTPAID); }
        }

        public PrintOptions PrintOptions { get; set; }

        /// <summary>
        /// A null argument keeps the current default, so the VAT and ST defaults can be changed
        /// separately.
        /// </summary>
        public void SetItemTaxMode(TaxRate vatRate, TaxRate stRate)
        {
            if (vatRate != null)
            {
                this.vatRate = vatRate;
            }
            if (stRate != null)
            {
                this.stRate = stRate;
            }
        }

        /// <summary>
        /// Only the titles are kept here; the amounts themselves are held in TotalDiscount and
        /// TotalMarkup, which are set directly.
        /// </summary>
        public string DiscountTitle
        {
            get { return string.IsNullOrEmpty(discountTitle) ? "Итого скидка" : discountTitle; }
        }

        public string MarkupTitle
        {
            get { return string.IsNullOrEmpty(markupTitle) ? "Итого наценка" : markupTitle; }
        }

        public BigInteger TotalMarkup { get; set; }

        public BigInteger TotalDiscount { get; set; }

        /// <summary>
        /// Список позиций
        /// </summary>
        public BillItem[] Items
        {
            // Returns a new array, so adding to or removing from it does not change the bill's
            // list.
            get { return items.ToArray(); }
        }

        /// <summary>
        /// Список способов оплаты
        /// </summary>
        public PayItem[] PayItems
        {
            get { return payItems.ToArray(); }
        }

        /// <summary>
        /// Список позиций
        /// </summary>
        /// <returns></returns>
        public BillItem[] GetItems()
        {
            return items.ToArray();
        }

        /// <summary>
        /// Добавление позиции
        /// </summary>
        /// <param name="article"></param>
        /// <param name="itemName"></param>
        /// <param name="price"></param>
        /// <param name="count"></param>
        /// <param name="total"></param>
        /// <param name="vatRate"></param>
        /// <param name="stRate"></param>
        /// <param name="calcType"></param>
        /// <param name="mark"></param>
        /// <param name="unit"></param>
        /// <param name="section"></param>
        public void AddItem(string article, string itemName, string price, string count, string total, TaxRate vatRate, TaxRate stRate, byte? calcType, byte payType, string mark, string unit, string section, string barcode)
        {
            // With automatic tax selection on an external module, the rates are always taken from
            // the calculation type, and any passed rates are ignored.
            if (fiscalModule.Preferences.GetBool("autoSelectTaxMode", false) && fiscalModule is IExternalFiscalModuleWrapper)
            {
                if (!calcType.HasValue)
                {
                    calcType = fiscalModule.GetDefaultCalcType();
                }
                // For example, a null calcType becomes the module default, and both rates are then
                // looked up for that type.
                vatRate = fiscalModule.GetTaxRateFor(calcType.Value, TaxType.VAT);
                stRate = fiscalModule.GetTaxRateFor(calcType.Value, TaxType.ST);
            }
            else
            {
                // Otherwise the rates drive the choice: a missing calcType is derived from the
                // passed rates, or from the bill defaults where a passed rate is null.
                if (!calcType.HasValue)
                {
                    calcType = fiscalModule.GetCalcTypeFor(vatRate ?? this.vatRate, stRate ?? this.stRate);
                }
            }
            vatRate = vatRate ?? this.vatRate;
            stRate = stRate ?? this.stRate;

            // The module may replace a rate for the chosen calculation type; if the override
            // yields null, the bill default is used when the item is built.
            vatRate = fiscalModule.GetOverrideTaxRate(vatRate, calcType);
            stRate = fiscalModule.GetOverrideTaxRate(stRate, calcType);

            items.Add(new BillItem(fiscalModule, article, itemName, price, count, total, calcType.Value, vatRate ?? this.vatRate, stRate ?? this.stRate, payType, mark, unit, section, barcode));
        }

        /// <summary>
        /// Получить способы оплаты
        /// </summary>
        /// <returns></returns>
        public PayItem[] GetPayItems()
        {
            return payItems.ToArray();
        }

        /// <summary>
        /// Добавить способ оплаты
        /// </summary>
        /// <param name="payType">Тип оплаты</param>
        /// <param name="itemText">Описание оплаты</param>
        /// <param name="total">Сумма</param>
        /// <param name="section"></param>
        /// <param name="paid"></param>
        public void AddPayItem(int payType, string itemText, string total, int? section, bool paid)
        {
            // Null text becomes empty, so null and empty descriptions match the same existing
            // payment.
            if (itemText == null) itemText = string.Empty;
            // A payment with the same type, section, paid flag and text is merged by adding to its
            // total instead of creating a second entry; for example, two cash payments of 100 and
            // 50 become one of 150.
            var exItem = payItems.Find(p => p.PayType == payType && p.Section == section && p.Paid == paid && String.Equals(itemText, p.ItemText));
            if (exItem != null)
            {
                exItem.Add(total);
            }
            else
            {
                payItems.Add(new PayItem(this, payType, itemText, total, section, paid));
            }
        }

        /// <summary>
        /// Скидка
        /// </summary>
        /// <param name="title"></param>
        /// <param name="amount"></param>
        public void AddDiscount(string title, string amount)
        {
            // Discounts without a title are ignored entirely.
            if (string.IsNullOrEmpty(title))
            {
                return;
            }

            var discount = Helper.parseDecimal(amount);
            // The sign only decides which title list gets the text: zero or positive counts as a
            // discount, negative as a markup.
            if (discount >= 0)
            {
                if (!string.IsNullOrEmpty(discountTitle))
                {
                    discountTitle += "\n";
                }
                discountTitle += title;
            }
            else
            {
                if (!string.IsNullOrEmpty(markupTitle))
                {
                    markupTitle += "\n";
                }
                markupTitle += title;
            }
        }

        /// <summary>
        /// Сумма чека (сумма цен на позиции (без учёта округлений), умноженных на количество)
        /// </summary>
        public BigInteger Total
        {
            get { return GetTotal(); }
        }

        /// <summary>
        /// Рассчётная сумма чека (сумма округлённых сумм по позициям)
        /// </summary>
        public BigInteger CalcTotal
        {
            get { return GetCalcTotal(); }
        }

        /// <summary>
        /// Полная сумма чека (рассчётная сумма + общая сумма скидок)
        /// </summary>
        public BigInteger FullTotal
        {
            get { return GetFullTotal(); }
        }

        /// <summary>
        /// Net reduction: for example, a discount of 500 and a markup of 200 give 300.
        /// </summary>
        public BigInteger TotalDiscountMarkup
        {
            get { return TotalDiscount - TotalMarkup; }
        }

        /// <summary>
        /// Сумма чека
        /// </summary>
        /// <returns></returns>
        public BigInteger GetTotal()
        {
            // Each item total is cast to long and the sum is taken as long, then widened to
            // BigInteger.
            return items.Sum(t => (long)t.Total);
        }

        /// <summary>
        /// Рассчётная сумма чека (сумма округлённых сумм по позициям)
        /// </summary>
        /// <returns></returns>
        public BigInteger GetCalcTotal()
        {
            return items.Sum(t => (long)t.CalcTotal);
        }

        /// <summary>
        /// Полная сумма чека (рассчётная сумма + общая сумма скидок)
        /// </summary>
        /// <returns></returns>
        public BigInteger GetFullTotal()
        {
            return items.Sum(t => (long)t.FullTotal);
        }

        /// <summary>
        /// Сумма по типу оплаты
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private BigInteger GetPayByType(int type)
        {
            // A negative type means every payment; Change and GetTotalPaid rely on this with -1.
            return type < 0
                ? payItems.Sum(t => (long)t.Total)
                : payItems.Where(t => t.PayType == type).Sum(t => (long)t.Total);
        }

        public List<TaxAmount> GetTaxAmounts()
        {
            var result = new List<TaxAmount>();
            // Groups item tax amounts by tax type and rate code, adding to an existing group when
            // a code repeats.
            foreach (var item in items)
            {
                var vatRate = item.VatRate;
                var stRate = item.StRate;

                if (vatRate != null)
                {
                    TaxAmount taxAmount = result.FirstOrDefault(t => t.Rate.TaxType == TaxType.VAT && t.Rate.Code == vatRate.Code);
                    if (taxAmount == null)
                    {
                        taxAmount = new TaxAmount(vatRate, item.VatAmount);
                        result.Add(taxAmount);
                    }
                    else
                    {
                        taxAmount.AddTotal(item.VatAmount);
                    }
                }

                if (stRate != null)
                {
                    TaxAmount taxAmount = result.FirstOrDefault(t => t.Rate.TaxType == TaxType.ST && t.Rate.Code == stRate.Code);
                    if (taxAmount == null)
                    {
                        taxAmount = new TaxAmount(stRate, item.StAmount);
                        result.Add(taxAmount);
                    }
                    else
                    {
                        taxAmount.AddTotal(item.StAmount);
                    }
                }
            }
            // A VAT and an ST entry are always present, added at zero rate and zero amount when no
            // item carries that tax.
            if (result.All(r => r.Rate.TaxType != TaxType.VAT))
            {
                result.Add(new TaxAmount(new TaxRate(TaxType.VAT, 0, 0), 0));
            }
            if (result.All(r => r.Rate.TaxType != TaxType.ST))
            {
                result.Add(new TaxAmount(new TaxRate(TaxType.ST, 0, 0), 0));
            }
            // Sorting is by rate percent only, so VAT and ST entries with the same percent keep no
            // fixed order between them.
            result.Sort((a, b) => a.Rate.RatePercent.CompareTo(b.Rate.RatePercent));
            return result;
        }

        /// <summary>
        /// Сумма наличными
        /// </summary>
        /// <returns></returns>
        public BigInteger GetCash()
        {
            return GetPayByType((int)PayType.CASH);
        }

        /// <summary>
        /// Сумма безналичными
        /// </summary>
        /// <returns></returns>
        public BigInteger GetCashless()
        {
            return GetPayByType((int)PayType.CASHLESS);
        }

        /// <summary>
        /// Сумма предоплат
        /// </summary>
        /// <returns></returns>
        public BigInteger GetPrepaid()
        {
            return GetPayByType((int)PayType.PREPAID);
        }

        /// <summary>
        /// Сумма постоплат
        /// </summary>
        /// <returns></returns>
        public BigInteger GetPostpaid()
        {
            return GetPayByType((int)PayType.POSTPAID);
        }

        /// <summary>
        /// Полученная сумма
        /// </summary>
        /// <returns></returns>
        public BigInteger GetTotalPaid()
        {
            return GetPayByType(-1);
        }

        /// <summary>
        /// Сдача
        /// </summary>
        /// <returns></returns>
        public BigInteger Change
        {
            // Negative when payments fall short of the total; Validate rejects that case before
            // change is used.
            get { return GetTotalPaid() - GetTotal(); }
        }
        

        /// <summary>
        /// Способы оплаты безнал
        /// </summary>
        /// <returns></returns>
        public List<PayItem> GetCashlessNonPaid()
        {
            // Only cashless payments not yet marked paid, which are the ones PreFinish sends to
            // the payment manager and Finish closes.
            return payItems.Where(t => t.PayType == (int)PayType.CASHLESS && !t.Paid).ToList();
        }

        /// <summary>
        /// Установка данных чека-основания. Расчётный номер ФМ необязателен.
        /// </summary>
        public void SetOriginalData(uint sourceFDNumber, string sourceFMNumber)
        {
            // An FD number of 0 leaves the source data unchanged without error; Validate then
            // decides whether a return still lacks it.
            if (sourceFDNumber == 0)
            {
                return; //Не обязательный параметр
            }
            if (!IsReturn)
            {
                throw new FiscalCoreException(FiscalErrorEnum.ARGUMENT_EXCEPTION, "Номера ФМ и ФД чеков-оснований выставляются только для чеков возврата и для чеков с пред- и постоплатой");
            }
            // With the tray app connected, the FM number is stored without a format check. Without
            // it, an empty FM number defaults to this module's own number.
            if (!TrayHandler.IsTrayAppConnected)
            {
                if (string.IsNullOrEmpty(sourceFMNumber))
                {
                    sourceFMNumber = fiscalModule.FiscalMemoryNumber;
                }
                // The FM number must be exactly 16 characters long. It must also be all digits,
                // unless the module is a blank fiscal module wrapper, where any characters pass.
                if (sourceFMNumber == null || sourceFMNumber.Length != 16 || !(new Regex("^\\d+$").IsMatch(sourceFMNumber) || fiscalModule is IBlankFiscalModuleWrapper))
                {
                    throw new FiscalCoreException(FiscalErrorEnum.ARGUMENT_EXCEPTION, "Номер ФМ должен быть строкой с числом длиной 16 символов");
                }
            }

            this.sourceFDNumber = sourceFDNumber;
            this.sourceFMNumber = sourceFMNumber;
        }

        /// <summary>
        /// Валидация чека
        /// </summary>
        public void Validate()
        {
            // Checks run in order, and the first failure throws FiscalCoreException. An empty bill
            // fails first, before item and payment validation.
            if (items.Count == 0)
            {
                throw new FiscalCoreException(FiscalErrorEnum.ARGUMENT_EXCEPTION, "Чек не может быть пустым");
            }


            RegistrationData registrationData = fiscalModule.RegistrationData;

            foreach (var item in items)
            {
                item.Validate(fiscalModule, registrationData);
            }

            foreach (var pay in payItems)
            {
                pay.Validate(fiscalModule, registrationData);
            }

            // Rounded item sums may drift from the exact sum by at most 99: for example, 10000
            // against 10099 passes, but 10100 fails.
            if (BigInteger.Abs(GetCalcTotal() - GetTotal()) > 99)
            {
                throw new FiscalCoreException(FiscalErrorEnum.ARGUMENT_EXCEPTION, "Сумма чека не должна отличаться от суммы позиций более чем на 0.99");
            }
            if ((long)GetTotal() > 999999900)
            {
                throw new FiscalCoreException(FiscalErrorEnum.ARGUMENT_EXCEPTION, "Сумма чека не должна превышать 9999999");
            }
            // Payments must cover the total; overpayment is allowed but becomes change, which is
            // checked below.
            if (GetTotal() > GetTotalPaid())
            {
                throw new FiscalCoreException(FiscalErrorEnum.ARGUMENT_EXCEPTION, "Общая сумма чека больше чем сумма оплат");
            }
            if (fiscalModule.Preferences.GetBool("disallowZeroReceipts", false) && GetTotal() <= 0)
            {
                throw new FiscalCoreException(FiscalErrorEnum.ARGUMENT_EXCEPTION, "Нулевые чеки запрещены");
            }
            // Change can only come from cash. For example, with a total of 10000, cash 5000 and
            // cashless 6000, the change of 1000 fits within the cash. If all 11000 were cashless,
            // the bill fails.
            if (Change > 0)
            {
                if (GetCash() > 0)
                {
                    if (Change > GetCash())
                    {
                        throw new FiscalCoreException(FiscalErrorEnum.ARGUMENT_EXCEPTION, "При комбинированной оплате сдача не может быть больше наличной оплаты");
                    }
                }
                else
                {
                    throw new FiscalCoreException(FiscalErrorEnum.ARGUMENT_EXCEPTION, "Нельзя выдавать сдачу при безналичном расчёте");
                }
            }

            // A return without complete source data may still be completed from the tray app. It
            // is asked with this module's FM number and the current FD number, which may be 0.
            if (IsReturn)
            {
                if (string.IsNullOrEmpty(sourceFMNumber) || sourceFDNumber == 0)
                {
                    if (TrayHandler.IsTrayAppConnected)
                    {
                        var result = TrayHandler.RequestReturnData(fiscalModule.FiscalMemoryNumber, sourceFDNumber.ToString());
                        if (result.Success)
                        {
                            SetOriginalData(Helper.parseUInt(result.FdNumber), result.FmNumber);
                        }
                    }
                    // Checked again after the tray lookup, because a failed lookup or an FD number
                    // that parses to 0 leaves the fields empty.
                    if (string.IsNullOrEmpty(sourceFMNumber) || sourceFDNumber == 0)
                    {
                        throw new FiscalCoreException(FiscalErrorEnum.ARGUMENT_EXCEPTION, "Номера ФМ и ФД чеков-оснований обязательны для чеков возврата и для чеков с  с пред- и постоплатой");
                    }
                }
            }

            // A negative difference means cash leaves the drawer, so the drawer is checked now,
            // before anything is registered; Finish later performs the same withdrawal.
            var cashDifference = GetCashDifference();
            if (cashDifference < 0)
            {
                fiscalModule.CashRegister.ValidateWithdrawal(-cashDifference);
            }
            if (!registrationData.TaxSystems.Contains(TaxSystem))
            {
                throw new FiscalCoreException(FiscalErrorEnum.ARGUMENT_EXCEPTION, "Налоговый режим " + fiscalModule.FiscalCore.GetTaxSystemName(TaxSystem) + " не разрешён");
            }
        }

        /// <summary>
        /// Название типа чека
        /// </summary>
        public string RecTypeString
        {
            get { return StringsHelper.GetRecType(recType); }
        }

        /// <summary>
        /// Название типа фискального документа
        /// </summary>
        public string FiscalRecTypeString
        {
            get { return StringsHelper.GetFiscalRecType(recType); }
        }

        /// <summary>
        /// Фискализированный документ
        /// </summary>
        public FnRecord Fiscal { get; set; }

        /// <summary>
        /// Дополнительные данные чека
        /// </summary>
        public JObject AdditionalData { get; set; }

        public string TaxSystemName
        {
            get { return fiscalModule.FiscalCore.GetTaxSystemName(TaxSystem); }
        }

        /// <summary>
        /// Разница между суммой наличных по продаже за исключением сдачи и по возврату
        /// </summary>
        /// <returns></returns>
        private BigInteger GetCashDifference()
        {
            // Cash net of change, with the sign reversed for return receipts. For example, a sale
            // with 5000 cash and 1000 change gives +4000, a deposit. A return with 3000 cash and
            // no change gives -3000, a withdrawal.
            var diffCash = GetCash() - Change;
            switch (RecType)
            {
                case (int)DocRecTypes.RET_RECEIPT:
                case (int)DocRecTypes.RET_EXRECEIPT:
                    diffCash = -diffCash;
                    break;
            }
            return diffCash;
        }

        public void PreFinish()
        {
            // Unpaid cashless amounts are charged as a sale when there is no source FD number, and
            // refunded against the source receipt otherwise.
            var cashlessList = GetCashlessNonPaid();
            if (cashlessList.Count > 0)
            {
                if (sourceFDNumber == 0)
                {
                    fiscalModule.PaymentManager.ExecutePayment(items, cashlessList);
                } else
                {
                    // A refund failure is rethrown with the same codes, its message prefixed with
                    // advice to return the money in cash.
                    try
                    {
                        fiscalModule.PaymentManager.ExecuteRefund(sourceFMNumber, sourceFDNumber, items, cashlessList);
                    } catch (FiscalCoreException e)
                    {
                        throw new FiscalCoreException(e.Code, "Невозможно вернуть безналичными, выполните возврат наличными. "+e.Message, e.ExtCode, e.ExtCode2);
                    }
                }
            }

            // AdditionalData is read directly here, so it must be assigned before PreFinish is
            // called.
            if (AdditionalData.ContainsKey("externalId"))
            {
                var transactionType = sourceFDNumber == 0 ? PaymentTransactionType.SALE : PaymentTransactionType.REFUND;
                var transactions = fiscalModule.PaymentManager
                    .GetExternalTransactions(transactionType, Helper.getString(AdditionalData, "externalId")).OrderByDescending(d => d.Date);
                BigInteger totalCashless = GetCashless();
                var myTransactions = new List<PaymentTransaction>();
                // External transactions are taken newest first until they cover the cashless sum.
                // For example, with 1500 due and transactions of 1000, 800 and 300, the first two
                // are taken and the loop stops at -300.
                foreach (var transaction in transactions)
                {
                    myTransactions.Add(transaction);
                    totalCashless -= transaction.AmountPaidInt;
                    if (totalCashless <= 0)
                    {
                        break;
                    }
                }
                // The chosen transactions are put back in oldest-first order before their slip
                // text is printed.
                myTransactions = myTransactions.OrderBy(t => t.Date).ToList();
                foreach (var transaction in myTransactions)
                {
                    var printModel = fiscalModule.PaymentManager.GetPaymentService(transaction.PaymentSystemId ?? transaction.PaymentType);
                    // Because ?? binds looser than +, a found service title is used alone; only
                    // when there is none is the transaction title joined with the amount.
                    string str = printModel?.Title ?? transaction.Title + "\t=" + Helper.decimalToMoneyString(transaction.AmountPaid);
                    if (!string.IsNullOrEmpty(transaction.Receipt))
                    {
                        str += "\n" + transaction.Receipt;
                    }
                    // Each slip is appended to any existing middle text on a new line, so earlier
                    // text is kept.
                    if (AdditionalData.ContainsKey("middleText"))
                    {
                        AdditionalData["middleText"] = AdditionalData["middleText"]?.ToString() + "\n" + str;
                    }
                    else
                    {
                        AdditionalData["middleText"] = str;
                    }
                }
            }
        }

        /// <summary>
        /// Завершение. Регистрация чека, внесения в БД.
        /// </summary>
        /// <param name="record"></param>
        public void Finish(FnRecord record)
        {
            // Stored first, because FPDString, QR and GetQRCode read the fiscal record.
            this.Fiscal = record;
            // Cash moves to match the sign computed by GetCashDifference: positive deposits,
            // negative withdraws.
            var cashDifference = GetCashDifference();
            if (cashDifference > 0)
            {
                fiscalModule.CashRegister.DepositCashFiscal(cashDifference);
            }
            else if (cashDifference < 0)
            {
                fiscalModule.CashRegister.WithdrawCashFiscal(-cashDifference);
            }

            // Payment completion errors are only written to the console, so a failure here does
            // not stop the later steps. Completion is only attempted for sales, using the document
            // number from the record.
            try
            {
                var cashlessList = GetCashlessNonPaid();
                
                if (sourceFDNumber == 0)
                {
                    fiscalModule.PaymentManager.FinishPayment(Convert.ToUInt64(record.GetTLV(FnTag.DOC_NUM).Value), cashlessList);
                }
            }
            catch (Exception err)
            {
                Console.WriteLine(err);
            }

            // The counter update is attempted twice, and only the second failure is logged; each
            // attempt re-runs the whole transaction.
            try
            {
                UpdateCounters();
            }
            catch (Exception)
            {
                try
                {
                    UpdateCounters();
                }
                catch (Exception e)
                {
                    fiscalModule.Logger.Log("SECTION_COUNTERS", e);
                }
            }

            // The QR string is empty when no receipt URL is configured; any display error is
            // logged and not rethrown.
            try
            {
                fiscalModule.PaymentManager.ShowFiscalQr(GetQRCode(fiscalModule, record));
            }
            catch (Exception err)
            {
                fiscalModule.Logger.Log("External QR", err);
            }
        }

        private void UpdateCounters()
        {
            // Runs only when at least one payment has a section counter, and all counter changes
            // share one SQLite transaction.
            if (payItems.Any(p => p.SectionCounter != null))
            {
                // Example: with cash items of 300 and 500 and change of 400, the first counts 0
                // and the second 400; other payment types count in full.
                fiscalModule.SQLite.ExecuteInTransactionScope(() =>
                {
                    var remainingChange = Change;
                    foreach (var payItem in payItems)
                    {
                        var payTotal = payItem.Total;
                        if (payItem.PayType == (int)PayType.CASH)
                        {
                            // The change is taken from the cash items in order until it is used up,
                            // before each is added to its section counter.
                            var taken = BigInteger.Min(remainingChange, payTotal);
                            payTotal = payTotal - taken;
                            remainingChange = remainingChange - taken;
                        }
                        // Returns subtract from the counter and other receipts add to it, using
                        // the payment total net of the change it absorbed.
                        if (recType == (int)DocRecTypes.RET_RECEIPT || recType == (int)DocRecTypes.RET_EXRECEIPT)
                        {
                            payItem.SectionCounter?.Subtract(payTotal.toMoneyDecimal(), payItem.PayType);
                        }
                        else
                        {
                            payItem.SectionCounter?.Add(payTotal.toMoneyDecimal(), payItem.PayType);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Отмена
        /// </summary>
        public void Cancel()
        {
            // Only pending sale payments are cancelled; for receipts with a source FD number,
            // nothing is sent. Errors are logged, not thrown.
            try
            {
                if (sourceFDNumber == 0)
                {
                    fiscalModule.PaymentManager.CancelLastPayment();
                }
            } catch (Exception e)
            {
                fiscalModule.Logger.Log(e);
            }
        }

        /// <summary>
        /// Версия ФФД
        /// </summary>
        public string FFDVersion
        {
            // External modules always report 2.0; others convert the module's own FFD value.
            get { return fiscalModule is IExternalFiscalModuleWrapper ? "2.0" : Helper.ToFfdVersion(fiscalModule.FFDVersion); }
        }

        /// <summary>
        /// Фискальный признак оператора
        /// </summary>
        public string FPDString
        {
            // Needs Fiscal to be set by Finish, since the record's FPD tag is read directly.
            get { return Helper.GetFPDString(Fiscal.GetTLV(FnTag.FPD).Data); }
        }

        /// <summary>
        /// Строка для печати в QR-кода
        /// </summary>
        public string QR
        {
            get
            {
                return GetQRCode(fiscalModule, Fiscal);
            }
        }

        public PrinterDocumentDTO PrintDocumentDTO { get; set; }

        public List<PaymentTransaction> PaymentTransactions { get; set; }

        public string CustomerTin { get; set; }

        public TaxRate VatRate
        {
            get { return vatRate; }
        }

        public TaxRate StRate
        {
            get { return stRate; }
        }

        /// <summary>
        /// Получить строку QR-кода
        /// </summary>
        /// <param name="fiscalModule"></param>
        /// <param name="record"></param>
        /// <returns></returns>
        public string GetQRCode(BaseFiscalModuleWrapper fiscalModule, FnRecord record)
        {
            // An empty receipt URL turns off the QR string, and no record tags are read in that
            // case.
            if (string.IsNullOrEmpty(fiscalModule.FiscalCore.NetworkConfig.ReceiptUrl))
            {
                return string.Empty;
            }
            // The query string takes its date, document number, fiscal sign, registration number
            // and sum from the record's tags. The operation type comes from recType, and the FM
            // number and TIN from the module.
            return fiscalModule.FiscalCore.NetworkConfig.ReceiptUrl
                + "?date=" + Helper.dateToQRString((DateTime)record.GetTLV(FnTag.DOC_DATETIME).Value)
                + "&type=3&operation_type=" + recType.ToString()
                + "&fn_number=" + fiscalModule.FiscalMemoryNumber
                + "&fd_number=" + record.GetTLV(FnTag.DOC_NUM).Value.ToString()
                + "&fm=" + Helper.GetFPDStringQR(record.GetTLV(FnTag.FPD).Data)
                + "&tin=" + fiscalModule.RegistrationData.UserTIN
                + "&regNumber=" + record.GetTLV(FnTag.REG_NUMBER).Value.ToString()
                + "&sum=" + record.GetTLV(FnTag.DOC_PRICE).Value.ToString();
        }

        public JObject ToJSON()
        {
            var json = new JObject
            {
                ["recType"] = RecType,
                ["taxSystem"] = TaxSystem,
                ["sourceFMNumber"] = SourceFmNumber,
                ["sourceFDNumber"] = SourceFdNumber
            };
            // JSON lists use item money values, and the codes of each item's VAT and ST rates.
            var goods = new JArray();
            var payItems = new JArray();
            foreach (var item in items)
            {
                var jItem = new JObject
                {
                    ["count"] = item.Quantity,
                    ["price"] = item.PriceMoney,
                    ["itemName"] = item.ItemName,
                    ["article"] = item.ArticleName,
                    ["calcType"] = item.CalcType,
                    ["payType"] = item.PayType,
                    ["vatNum"] = item.VatRate.Code,
                    ["stNum"] = item.StRate.Code,
                    ["unit"] = item.Unit,
                    ["total"] = item.TotalMoney
                };
                goods.Add(jItem);
            }
            // The names are swapped: change holds the cash sum, while diffChange holds the actual
            // change.
            var change = GetCash().toMoneyDecimal();
            var diffChange = Change.toMoneyDecimal();
            foreach (var payItem in this.payItems)
            {
                // Each cash payment gives up its share of the change in proportion to its size.
                // With cash of 300 and 500 and change of 400, they report 150 and 250.
                // Non-positive totals are written as 0.
                var jItem = new JObject
                {
                    ["payType"] = payItem.PayType,
                    ["total"] = payItem.TotalMoney > 0 ? (payItem.PayType == (int)PayType.CASH ? payItem.TotalMoney - (payItem.TotalMoney * diffChange / change) : payItem.TotalMoney) : 0,
                    ["title"] = payItem.ItemText,
                };
                if (payItem.Section.HasValue)
                {
                    jItem["section"] = payItem.Section.Value;
                }
                payItems.Add(jItem);
            }

            json["goods"] = goods;
            json["payItems"] = payItems;
            return json;
        }
    }
}

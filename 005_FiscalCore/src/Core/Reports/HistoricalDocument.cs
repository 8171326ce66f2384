/*
 * Builds cash-register journal entries from fiscal storage records and totals them per operation
 * type for JSON reports. HistoricalDocument either decodes an FnRecord's TLV tags or takes
 * already-known column values, and keeps amounts as BigInteger kopecks. HistoricalDocumentTotals
 * holds the count and sums for one operation type. HistoricalDocumentReportItem gathers those
 * totals under an optional date and pads them to the four sale and purchase types before emitting
 * JSON.
 */
using Commons.Fiscal;
using Commons.Users;
using Commons.Utils;
using FiscalCore.Core.DTO;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Numerics;

namespace FiscalCore.Core.Reports
{
    /// <summary>
    /// One journal entry with its type, date, document number, shift number and kopeck amounts;
    /// only the FnRecord constructor fills Record, PrintDocument and Bill.
    /// </summary>
    public class HistoricalDocument
    {
        private readonly long id;
        private readonly long userId;
        private readonly HistoricalDocumentType type;
        private readonly FnRecord record;
        private readonly string printDocument;
        private readonly JObject bill;
        private readonly DateTime date;
        private readonly ulong docId;
        private readonly long shiftNumber;
        /// <summary>
        /// Chains with id 0, used for a document that has no stored row id yet.
        /// </summary>
        public HistoricalDocument(FnRecord record, JObject printDocument, JObject bill, long userId) : this(0, record, printDocument, bill, userId) { }

        public HistoricalDocument(long id, FnRecord record, JObject printDocument, JObject bill, long userId)
        {
            // Record types without a case, CloseArchive included, leave type at the enum's default
            // value.
            switch (record.Type)
            {
                case FnRecordType.OpenShift:
                    type = HistoricalDocumentType.OPEN_SHIFT_REPORT;
                    break;
                case FnRecordType.CloseShift:
                    type = HistoricalDocumentType.CLOSE_SHIFT_REPORT;
                    break;
                case FnRecordType.Deposit:
                    type = HistoricalDocumentType.DEPOSIT;
                    break;
                case FnRecordType.Withdrawal:
                    type = HistoricalDocumentType.WITHDRAWAL;
                    break;
                case FnRecordType.Document:
                    {
                        // For fiscal documents the FiscalPrintType tag selects the kind: 1 sale, 2
                        // sale return, 3 purchase, 4 purchase return; any other byte leaves type
                        // at its default.
                        switch ((byte)record.GetTLV(FnTag.FiscalPrintType).Value)
                        {
                            case 1:
                                type = HistoricalDocumentType.SALE;
                                break;
                            case 2:
                                type = HistoricalDocumentType.SALE_RETURN;
                                break;
                            case 3:
                                type = HistoricalDocumentType.PURCHASE;
                                break;
                            case 4:
                                type = HistoricalDocumentType.PURCHASE_RETURN;
                                break;
                        }
                    }
                    break;
                case FnRecordType.CloseArchive:
                    break;
            }

            // Unlike the tags below, the DateTime tag is read without a null check, so the record
            // is expected to carry it.
            date = (DateTime)record.GetTLV(FnTag.DateTime).Value;

            var amountTLV = record.GetTLV(FnTag.TotalAmount);
            if (amountTLV != null)
                amount = (BigInteger)amountTLV.Value;

            // Falls back to the BILL_CASH_AMOUNT tag when CashAmount is absent; with neither tag,
            // cashAmount keeps its zero initializer.
            var cashAmountTLV = record.GetTLV(FnTag.CashAmount) ?? record.GetTLV(FnTag.BILL_CASH_AMOUNT);
            if (cashAmountTLV != null)
                cashAmount = (BigInteger)cashAmountTLV.Value;


            // Convert.ToUInt64 and Convert.ToInt64 accept whichever numeric type the TLV value
            // holds, unlike the direct casts used above.
            var docIdTLV = record.GetTLV(FnTag.DocId);
            if (docIdTLV != null)
                docId = Convert.ToUInt64(docIdTLV.Value);

            var shiftNumberTLV = record.GetTLV(FnTag.ShiftNumber);
            if (shiftNumberTLV != null)
                shiftNumber = Convert.ToInt64(shiftNumberTLV.Value);

            this.record = record;
            // The print document is kept as compact JSON text, so printDocument must not be null
            // here.
            this.printDocument = printDocument.ToString(Newtonsoft.Json.Formatting.None);
            this.bill = bill;
            this.id = id;
            this.userId = userId;
        }

        /// <summary>
        /// Rebuilds an entry from stored values without a record, so Record, PrintDocument and Bill
        /// stay null.
        /// </summary>
        public HistoricalDocument(long id, DateTime date, HistoricalDocumentType type, ulong docId, BigInteger amount, BigInteger cashAmount, long userId, long shiftNumber)
        {
            this.id = id;
            this.docId = docId;
            this.date = date;
            this.type = type;
            this.amount = amount;
            this.cashAmount = cashAmount;
            this.userId = userId;
            this.shiftNumber = shiftNumber;
        }

        public long Id { get => id; }
        public HistoricalDocumentType Type { get => type; }
        public FnRecord Record { get => record; }
        public string PrintDocument { get => printDocument; }
        public JObject Bill { get => bill; }

        /// <summary>
        /// The zero initializers are what the FnRecord constructor leaves in place when a record
        /// has no amount tags.
        /// </summary>
        private readonly BigInteger amount = BigInteger.Zero;
        private readonly BigInteger cashAmount = BigInteger.Zero;

        /// <summary>
        /// Сумма в копейках
        /// </summary>
        public BigInteger Amount { get => amount; }

        /// <summary>
        /// Сумма в копейках
        /// </summary>
        public BigInteger CashAmount { get => cashAmount; }

        public DateTime Date { get => date; }
        public ulong DocId { get => docId; }
        public long UserId { get => userId; }
        public long ShiftNumber { get => shiftNumber; }
    }

    /// <summary>
    /// Totals for one report row, optionally tied to a date.
    /// </summary>
    public class HistoricalDocumentReportItem
    {
        public HistoricalDocumentReportItem(DateTime? date)
        {
            Date = date;
        }

        public HistoricalDocumentReportItem(DateTime? date, HistoricalDocumentTotals totals)
        {
            Date = date;
            Totals.Add(totals);
        }

        public DateTime? Date { get; set; }
        public List<HistoricalDocumentTotals> Totals { get; set; } = new List<HistoricalDocumentTotals>();


        /// <summary>
        /// Mutates Totals: missing sale or purchase types are added with zero values and the list
        /// is replaced by a copy sorted by enum value. Because padding checks for existing types
        /// first, repeated calls add nothing new. Any other types already present are kept. Each
        /// total is written under its type name, so a duplicated type keeps only the last one. With
        /// a Date the result is wrapped as { shortDate: {...} }; without one, the type map is
        /// returned directly.
        /// </summary>
        public Newtonsoft.Json.Linq.JToken ToJson()
        {
            HistoricalDocumentType[] types = [
                HistoricalDocumentType.SALE,
                HistoricalDocumentType.SALE_RETURN,
                HistoricalDocumentType.PURCHASE,
                HistoricalDocumentType.PURCHASE_RETURN
                ];

            foreach (var type in types)
            {
                if (Totals.All(t => t.Type != type))
                    Totals.Add(new HistoricalDocumentTotals(type, 0, 0, 0, 0));
            }

            Totals = new List<HistoricalDocumentTotals>(Totals.OrderBy(t => t.Type));

            var jsonObject = new JObject();
            foreach (var t in Totals)
            {
                jsonObject[t.Type.ToString()] = t.ToJson();
            }

            return Date.HasValue
                ? new JObject
                {
                    [Helper.dateToStringShort(Date.Value)] = jsonObject
                }
                : jsonObject;
        }
    }

    /// <summary>
    /// Итоги (Журнал кассовых операций) - содержит информацию по типу операции
    /// </summary>
    public class HistoricalDocumentTotals
    {
        /// <summary>
        /// Represents one operation type; TotalCount and the amounts can be adjusted after
        /// construction while Type stays fixed.
        /// </summary>
        public HistoricalDocumentTotals(HistoricalDocumentType type, long totalCount, BigInteger totalAmount, BigInteger cashAmount, long shiftNumber)
        {
            Type = type;
            TotalCount = totalCount;
            TotalAmount = totalAmount;
            CashAmount = cashAmount;
            ShiftNumber = shiftNumber;
        }

        public HistoricalDocumentType Type { get; }
        public long TotalCount { get; set; }
        /// <summary>
        /// Сумма в копейках
        /// </summary>
        public BigInteger TotalAmount { get; set; }
        /// <summary>
        /// Сумма в копейках
        /// </summary>
        public BigInteger CashAmount { get; set; }
        /// <summary>
        /// Сумма в копейках
        /// </summary>
        public BigInteger CashlessAmount => TotalAmount - CashAmount;

        public long ShiftNumber { get; set; }

        /// <summary>
        /// Amounts pass through Helper.toMoneyDecimal, while count and shift number are written as
        /// plain numbers.
        /// </summary>
        public Newtonsoft.Json.Linq.JObject ToJson()
        {
            return new Newtonsoft.Json.Linq.JObject
            {
                ["totalCount"] = TotalCount,
                ["totalAmount"] = Helper.toMoneyDecimal(TotalAmount),
                ["cashAmount"] = Helper.toMoneyDecimal(CashAmount),
                ["cashlessAmount"] = Helper.toMoneyDecimal(CashlessAmount),
                ["shiftNumber"] = ShiftNumber
            };
        }
    }
}

using System.Numerics;
using Commons.Fiscal;
using Newtonsoft.Json.Linq;

namespace FiscalCore.Core.Cores
{
    /// <summary>
    /// Counters of an engine that keeps them as JSON (BLANK in its own storage, CLOUD as its
    /// service answers them):
    /// { fdNumber, shiftNumber, shiftOpened, closed, shift: { fds, bills, ops }, totals: { bills, ops } }.
    /// ops maps the receipt type (1 sale, 2 sale return, 3 purchase, 4 purchase return) to
    /// { count, total, cash, cashless, prepaid, postpaid }, sums in tyiyns. From them come the
    /// STLV records the reports and shifts/getState read (1157 with 1194 and the 1129..1132 blocks).
    /// </summary>
    public static class CountersJson
    {
        private static readonly FnTag[] operationTags = { FnTag.INCOME_COUNTERS, FnTag.INCOME_RETURN_COUNTERS, FnTag.OUTCOME_COUNTERS, FnTag.OUTCOME_RETURN_COUNTERS };
        private static readonly string[] sumNames = { "total", "cash", "cashless", "prepaid", "postpaid" };
        private static readonly FnTag[] sumTags = { FnTag.OPERATION_TOTAL_SUM, FnTag.OPERATION_CASH_SUM, FnTag.OPERATION_CASHLESS_SUM, FnTag.OPERATION_PREPAID_SUM, FnTag.OPERATION_POSTPAID_SUM };
        private static readonly FnTag[] billSumTags = { FnTag.BILL_AMOUNT, FnTag.BILL_CASH_AMOUNT, FnTag.BILL_CASHLESS_AMOUNT, FnTag.BILL_PREPAID_AMOUNT, FnTag.BILL_POSTPAID_AMOUNT };

        public static JObject Create()
        {
            return new JObject
            {
                ["fdNumber"] = 0,
                ["shiftNumber"] = 0,
                ["shiftOpened"] = false,
                ["closed"] = false,
                ["shift"] = new JObject { ["fds"] = 0, ["bills"] = 0, ["ops"] = new JObject() },
                ["totals"] = new JObject { ["bills"] = 0, ["ops"] = new JObject() }
            };
        }

        /// <summary>
        /// The receipt's type and sums as the counters take them ({ recType, total, cash,
        /// cashless, prepaid, postpaid }); null for a document that is not a receipt.
        /// </summary>
        public static JObject GetBill(FnRecord record)
        {
            if (record.Type != FnRecordType.BILL)
                return null;
            var bill = new JObject { ["recType"] = Convert.ToInt32(record.GetTLV(FnTag.BILL_REC_TYPE)?.Value ?? 1) };
            for (int i = 0; i < sumNames.Length; i++)
            {
                object value = record.GetTLV(billSumTags[i])?.Value;
                bill[sumNames[i]] = value == null ? 0 : (long)(BigInteger)value;
            }
            return bill;
        }

        /// <summary>
        /// Books a document that has just got its number: an opening report starts a new shift
        /// with zero shift counters, a receipt adds its sums to its type in the shift and the totals.
        /// </summary>
        public static void Add(JObject counters, FnRecordType type, JObject bill)
        {
            JObject shift = (JObject)counters["shift"];
            if (type == FnRecordType.OPEN_SHIFT_REPORT)
            {
                counters["shiftNumber"] = counters.Value<long>("shiftNumber") + 1;
                counters["shiftOpened"] = true;
                shift = new JObject { ["fds"] = 0, ["bills"] = 0, ["ops"] = new JObject() };
                counters["shift"] = shift;
            }
            else if (type == FnRecordType.CLOSE_SHIFT_REPORT)
            {
                counters["shiftOpened"] = false;
            }
            if (counters.Value<bool>("shiftOpened") || type == FnRecordType.CLOSE_SHIFT_REPORT)
                shift["fds"] = shift.Value<long>("fds") + 1;
            if (bill == null)
                return;

            string recType = bill.Value<int>("recType").ToString();
            foreach (JObject period in new[] { shift, (JObject)counters["totals"] })
            {
                period["bills"] = period.Value<long>("bills") + 1;
                JObject ops = (JObject)period["ops"];
                JObject op = (JObject)ops[recType] ?? new JObject();
                op["count"] = op.Value<long>("count") + 1;
                foreach (string name in sumNames)
                    op[name] = op.Value<long>(name) + bill.Value<long>(name);
                ops[recType] = op;
            }
        }

        /// <summary>
        /// The shift counters: numbers of the shift, last document and last receipt, documents and
        /// receipts in the shift, and the shift's blocks per receipt type under 1194.
        /// </summary>
        public static STLVField ToShiftCounters(JObject counters, string fmNumber, string registrationNumber)
        {
            JObject shift = (JObject)counters["shift"];
            var result = new STLVField(FnTag.COUNTERS_TLV_1157);
            result.Add(TLVField.Make(FnTag.SHIFT_NUMBER, (uint)counters.Value<long>("shiftNumber")));
            result.Add(TLVField.Make(FnTag.FD_NUMBER, (uint)counters.Value<long>("fdNumber")));
            result.Add(TLVField.Make(FnTag.BILL_NUMBER_1063, (uint)counters["totals"].Value<long>("bills")));
            result.Add(TLVField.Make(FnTag.SHIFT_BILL_AMOUNT, (uint)shift.Value<long>("bills")));
            result.Add(TLVField.Make(FnTag.SHIFT_FDS_AMOUNT, (uint)shift.Value<long>("fds")));
            result.Add(TLVField.Make(FnTag.FN_SERIAL_NUMBER, fmNumber ?? string.Empty));
            result.Add(TLVField.Make(FnTag.KKT_REGISTER_NUMBER, registrationNumber ?? string.Empty));
            result.Add(ToOperations(FnTag.SHIFT_SUMMARY_COUNTERS, shift));
            return result;
        }

        /// <summary>
        /// The lifetime counters, laid out as the period totals are: 1157 holding 1157.
        /// </summary>
        public static STLVField ToTotalCounters(JObject counters, string fmNumber, string registrationNumber)
        {
            var result = new STLVField(FnTag.COUNTERS_TLV_1157);
            result.Add(TLVField.Make(FnTag.FD_NUMBER, (uint)counters.Value<long>("fdNumber")));
            result.Add(TLVField.Make(FnTag.FN_SERIAL_NUMBER, fmNumber ?? string.Empty));
            result.Add(TLVField.Make(FnTag.KKT_REGISTER_NUMBER, registrationNumber ?? string.Empty));
            result.Add(ToOperations(FnTag.FN_SUMMARY_COUNTERS, (JObject)counters["totals"]));
            return result;
        }

        private static STLVField ToOperations(FnTag tag, JObject period)
        {
            var result = new STLVField(tag);
            result.Add(TLVField.Make(FnTag.TOTAL_BILLS_AMOUNT, (uint)period.Value<long>("bills")));
            for (int type = 1; type <= operationTags.Length; type++)
            {
                JObject op = (JObject)period["ops"]?[type.ToString()] ?? new JObject();
                var block = new STLVField(operationTags[type - 1]);
                block.Add(TLVField.Make(FnTag.OPERATION_TICKETS_AMOUNT, (uint)op.Value<long>("count")));
                for (int i = 0; i < sumNames.Length; i++)
                    block.Add(TLVField.Make(sumTags[i], new BigInteger(op.Value<long>(sumNames[i]))));
                result.Add(block);
            }
            return result;
        }
    }
}

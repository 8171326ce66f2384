/*
 * Holds an immutable payment transaction record (identifier, date and amount) and converts it to
 * and from a JSON object. Any failure in either direction is rethrown as an
 * INCOMPLETE_DRIVER_RESPONSE error carrying the original message.
 */
using Commons.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.Numerics;

namespace FiscalCore.Core.Payment.CPos
{
    public class CPosTransaction
    {
        private readonly string transactionId;
        private readonly DateTime transactionDate;
        private readonly BigInteger amount;

        public CPosTransaction(string transactionId, DateTime transactionDate, BigInteger amount)
        {
            this.transactionId = transactionId;
            this.transactionDate = transactionDate;
            this.amount = amount;
        }

        public string TransactionId
        {
            get
            {
                return transactionId;
            }
        }

        public DateTime TransactionDate
        {
            get
            {
                return transactionDate;
            }
        }

        public BigInteger Amount
        {
            get
            {
                return amount;
            }
        }

        public JObject ToJson()
        {
            try
            {
                JObject json = new JObject();
                Helper.put(json, "transactionId", transactionId);
                Helper.put(json, "transactionDate", Helper.dateToString(transactionDate));
                // The explicit conversion to long throws OverflowException for amounts outside the
                // long range. The catch below turns that into the driver-response error.
                Helper.put(json, "amount", (long)amount);
                return json;
            }
            catch (Exception ex)
            {
                throw new FiscalCoreException(FiscalErrorEnum.INCOMPLETE_DRIVER_RESPONSE, ex.Message);
            }
        }

        public static CPosTransaction FromJson(JObject data)
        {
            try
            {
                string transactionId = Helper.getString(data, "transactionId");
                // A date string without an offset is read as local time, so a value written by
                // `ToJson` round-trips without a zone shift.
                DateTime transactionDate = Helper.parseDate(Helper.getString(data, "transactionDate"), DateTimeStyles.AssumeLocal);
                BigInteger amount = Helper.getLong(data, "amount");
                return new CPosTransaction(transactionId, transactionDate, amount);
            }
            catch (Exception ex)
            {
                throw new FiscalCoreException(FiscalErrorEnum.INCOMPLETE_DRIVER_RESPONSE, ex.Message);
            }
        }
    }
}

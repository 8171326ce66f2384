/*
 * Holds one PayMob operation: the terminal processId as Uuid, the payment method, the time it was
 * recorded and the integer amount. The method stays writable because it is known only once the
 * terminal reports success. ToJson and FromJson round-trip the object through the invoice's
 * transaction data for later refunds. Any conversion error in either direction is rethrown as a
 * FiscalCoreException with PRINTER_ERROR.
 */
using Commons.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.Numerics;

namespace FiscalCore.Core.Payment.PayMob_Web
{
    public class PayMobWebTransaction
    {
        private readonly string uuid;
        private string method;
        private readonly DateTime transactionDate;
        private readonly BigInteger amount;


        public PayMobWebTransaction(string uuid, string method, DateTime transactionDate, BigInteger amount)
        {
            this.uuid = uuid;
            this.method = method;
            this.transactionDate = transactionDate;
            this.amount = amount;
        }

        public string Uuid
        {
            get => uuid;
        }

        public string Method
        {
            get => method;
            set => method = value;
        }

        public DateTime TransactionDate
        {
            get => transactionDate;
        }

        public BigInteger Amount
        {
            get => amount;
        }

        /// <summary>
        /// The date is written as text and the amount as a long, and FromJson reads both back in
        /// the same forms. The (long) cast throws OverflowException outside the Int64 range, and
        /// that exception is rewrapped below.
        /// </summary>
        public JObject ToJson()
        {
            try
            {
                JObject creatingTransaction = new();
                Helper.put(creatingTransaction, "uuid", uuid);
                Helper.put(creatingTransaction, "method", method);
                Helper.put(creatingTransaction, "transactionDate", Helper.dateToString(transactionDate));
                Helper.put(creatingTransaction, "amount", (long)amount);
                return creatingTransaction;
            }
            catch (Exception ex)
            {
                throw new FiscalCoreException(FiscalErrorEnum.PRINTER_ERROR, ex.Message);
            }
        }

        /// <summary>
        /// The date string is parsed with AssumeLocal, so a value without an offset is taken as
        /// local time, matching how it was written from the module clock.
        /// </summary>
        public static PayMobWebTransaction FromJson(JObject data)
        {
            try
            {
                return new(
                Helper.getString(data, "uuid"),
                Helper.getString(data, "method"),
                Helper.parseDate(Helper.getString(data, "transactionDate"), DateTimeStyles.AssumeLocal),
                Helper.getLong(data, "amount")
                );
            }
            catch (Exception ex)
            {
                throw new FiscalCoreException(FiscalErrorEnum.PRINTER_ERROR, ex.Message);
            }
        }
    }
}

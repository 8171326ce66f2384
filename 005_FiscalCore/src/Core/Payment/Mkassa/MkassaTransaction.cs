/*
 * Holds the data of one completed payment and converts it to and from JSON. The JSON form is
 * stored in a payment transaction's TransactionData and later read back for refunds. Each
 * conversion error is rethrown as a FiscalCoreException with UNABLE_TO_CONVERT_MODEL.
 */
using System;
using System.Globalization;
using System.Numerics;
using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalCore.Core.Payment.Mkassa
{
    /// <summary>
    /// Immutable: all fields are set once by the constructor and exposed through read-only
    /// properties.
    /// </summary>
    public class MkassaTransaction
    {
        private readonly string terminalId;
        private readonly string transactionNumber;
        private readonly string cardTransactionNumber;
        private readonly DateTime transactionDate;
        private readonly BigInteger amount;

        public MkassaTransaction(string terminalId, string transactionNumber, string cardTransactionNumber, DateTime transactionDate, BigInteger amount)
        {
            this.terminalId = terminalId;
            this.transactionNumber = transactionNumber;
            this.cardTransactionNumber = cardTransactionNumber;
            this.transactionDate = transactionDate;
            this.amount = amount;
        }

        public string TerminalId { get => terminalId; }
        public string TransactionNumber { get => transactionNumber; }
        public string CardTransactionNumber { get => cardTransactionNumber; }
        public DateTime TransactionDate { get => transactionDate; }
        public BigInteger Amount { get => amount; }

        /// <summary>
        /// Serializes all five fields. The amount is written as a long, so a BigInteger outside the
        /// long range throws and becomes UNABLE_TO_CONVERT_MODEL.
        /// </summary>
        public JObject ToJson()
        {
            try
            {
                JObject jObject = new JObject();
                jObject.put("terminalId", terminalId);
                jObject.put("transactionNumber", transactionNumber);
                jObject.put("cardTransactionNumber", cardTransactionNumber);
                jObject.put("transactionDate", transactionDate.dateToString());
                jObject.put("amount", (long)amount);
                return jObject;
            }
            catch (Exception exception)
            {
                throw new FiscalCoreException(FiscalErrorEnum.UNABLE_TO_CONVERT_MODEL, exception.Message);
            }
        }
        /// <summary>
        /// Reverses ToJson; the stored date is parsed as local time, and a missing or unparsable
        /// field becomes UNABLE_TO_CONVERT_MODEL.
        /// </summary>
        public static MkassaTransaction FromJson(JObject data)
        {
            try
            {
                return new MkassaTransaction(
                    data.getString("terminalId"),
                    data.getString("transactionNumber"),
                    data.getString("cardTransactionNumber"),
                    Helper.parseDate(data.getString("transactionDate"), DateTimeStyles.AssumeLocal),
                    data.getLong("amount")
                );
            }
            catch (Exception exception)
            {
                throw new FiscalCoreException(FiscalErrorEnum.UNABLE_TO_CONVERT_MODEL, exception.Message);
            }
        }
    }
}

/*
 * Keeps a local SQLite record of card transactions keyed by fiscal document number, so a later
 * refund can find the original transaction. The constructor prepares the table and a date index on
 * the fiscal module's SQLite connection. AddTransaction writes one row per document,
 * GetTransaction reads it back into a transaction object, and Cleanup removes rows by age.
 */
using Commons.Utils;
using ServerCommons.Utils;
using System.Collections.Generic;
using System.Linq;

namespace FiscalCore.Core.Payment.Mkassa
{
    public class MkassaDbHandler
    {
        private readonly BaseFiscalModuleWrapper fiscalModule;
        private readonly SQLiteFacade sqLite;

        public MkassaDbHandler(BaseFiscalModuleWrapper fiscalModule)
        {
            this.fiscalModule = fiscalModule;
            sqLite = this.fiscalModule.SQLite;

            // DOC_ID is the primary key, so a second insert for the same document number breaks
            // the key constraint instead of replacing the row.
            sqLite.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS [MKASSA_TRANSACTIONS] (DOC_ID INTEGER PRIMARY KEY, DATE INTEGER NOT NULL, TERMINAL_ID NVARCHAR(255) NOT NULL, TRANSACTION_NUMBER NVARCHAR(255) NOT NULL, CARD_TRANSACTION_NUMBER NVARCHAR(255), AMOUNT INTEGER NOT NULL DEFAULT(0));");
            // The index statement has no IF NOT EXISTS, so it fails on every start after the
            // first. The empty catch keeps that from stopping construction.
            try
            {
                sqLite.ExecuteNonQuery(@"CREATE INDEX MKASSA_TRANSACTIONS_DATE_IDX ON MKASSA_TRANSACTIONS(DATE)");
            }
            catch { }
        }

        public void AddTransaction(ulong docId, MkassaTransaction transaction)
        {
            var parameters = new Dictionary<string, object>
            {
                { "docId", docId },
                { "date", transaction.TransactionDate.toUnixTimestamp() },
                { "terminalId", transaction.TerminalId },
                { "transactionNumber", transaction.TransactionNumber },
                { "cardTransactionNumber", transaction.CardTransactionNumber },
                { "amount", (long)transaction.Amount },
            };
            sqLite.ExecuteNonQuery("INSERT INTO [MKASSA_TRANSACTIONS] (DOC_ID, DATE, TERMINAL_ID, TRANSACTION_NUMBER, CARD_TRANSACTION_NUMBER, AMOUNT) VALUES (@docId, @date, @terminalId, @transactionNumber, @cardTransactionNumber, @amount)", parameters);
        }

        public MkassaTransaction GetTransaction(ulong docId)
        {
            var parameters = new Dictionary<string, object>
            {
                { "docId", docId },
            };
            var transactionRecord = sqLite
                .ExecuteQuery("SELECT * FROM [MKASSA_TRANSACTIONS] WHERE DOC_ID = @docId", parameters)
                .FirstOrDefault();
            // Returns null when no row exists for the document.
            if (transactionRecord is not null)
            {
                return new MkassaTransaction(transactionRecord["TERMINAL_ID"].ToString(), transactionRecord["TRANSACTION_NUMBER"].ToString(), transactionRecord["CARD_TRANSACTION_NUMBER"].ToString(), ((uint)(long)transactionRecord["DATE"]).unixTimestampToDate(), (long)transactionRecord["AMOUNT"]);
            }
            return null;
        }

        public void Cleanup()
        {
            var parameters = new Dictionary<string, object>
            {
                { "date", fiscalModule.FiscalCore.NowUnsafe.AddDays(-21).toUnixTimestamp() },
            };
            sqLite.ExecuteNonQuery("DELETE FROM [MKASSA_TRANSACTIONS] WHERE DATE <= @date", parameters);
        }
    }
}

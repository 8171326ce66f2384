using Commons.Utils;
using ServerCommons.Utils;
using System.Collections.Generic;
using System.Linq;

namespace FiscalCore.Core.Payment.CPos
{
    /// <summary>
    /// Keeps one CPos terminal transaction per fiscal document in the module's SQLite database, so
    /// a refund by document can find the terminal's transaction id. Rows live about 21 days.
    /// </summary>
    public class CPosDbHandler
    {
        private readonly BaseFiscalModuleWrapper fiscalModule;
        private readonly SQLiteFacade sqLite;

        public CPosDbHandler(BaseFiscalModuleWrapper fiscalModule)
        {
            this.fiscalModule = fiscalModule;
            sqLite = this.fiscalModule.SQLite;

            sqLite.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS [CPOS_TRANSACTIONS] (DOC_ID INTEGER PRIMARY KEY, DATE INTEGER NOT NULL, TRANSACTION_ID NVARCHAR(255) NOT NULL, AMOUNT INTEGER NOT NULL DEFAULT(0));");
            // CREATE INDEX has no IF NOT EXISTS, so it throws on every start after the first.
            try
            {
                sqLite.ExecuteNonQuery(@"CREATE INDEX CPOS_TRANSACTIONS_DATE_IDX ON CPOS_TRANSACTIONS(DATE)");
            }
            catch { }
        }

        public void AddTransaction(ulong docId, CPosTransaction transaction)
        {
            var parameters = new Dictionary<string, object>
            {
                { "docId", docId },
                { "date", transaction.TransactionDate.toUnixTimestamp() },
                { "transactionId", transaction.TransactionId },
                { "amount", (long)transaction.Amount },
            };
            sqLite.ExecuteNonQuery("INSERT INTO [CPOS_TRANSACTIONS] (DOC_ID, DATE, TRANSACTION_ID, AMOUNT) VALUES (@docId, @date, @transactionId, @amount)", parameters);
        }

        public CPosTransaction GetTransaction(ulong docId)
        {
            var parameters = new Dictionary<string, object>
            {
                { "docId", docId },
            };
            // When no row matches, the method returns null.
            var transactionRecord = sqLite
                .ExecuteQuery("SELECT * FROM [CPOS_TRANSACTIONS] WHERE DOC_ID = @docId", parameters)
                .FirstOrDefault();
            if (transactionRecord is not null)
            {
                return new CPosTransaction(transactionRecord["TRANSACTION_ID"].ToString(), ((uint)(long)transactionRecord["DATE"]).unixTimestampToDate(), (long)transactionRecord["AMOUNT"]);
            }
            return null;
        }

        /// <summary>
        /// Deletes records dated 21 days or more before now.
        /// </summary>
        public void Cleanup()
        {
            var parameters = new Dictionary<string, object>
            {
                { "date", fiscalModule.FiscalCore.NowUnsafe.AddDays(-21).toUnixTimestamp() },
            };
            sqLite.ExecuteNonQuery("DELETE FROM [CPOS_TRANSACTIONS] WHERE DATE <= @date", parameters);
        }
    }
}
